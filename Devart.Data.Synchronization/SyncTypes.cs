namespace Devart.Data.Synchronization
{
    /// <summary>
    /// The kinds of objects that provisioning creates and drops. A member's name is also the name
    /// of its SQL template resource, so every object has exactly one member.
    /// </summary>
    public enum SyncObjectType
    {
        // store tables
        ScopeInfoTable,
        SchemaInfoTable,
        ScopeConfigTable,
        ScopeParametersTable,
        ScopeTemplatesTable,
        RowVersionTable,
        SequencesTable,

        // store sequences, triggers, procedures and functions
        TimestampSequence,
        ScopeInfoSequence,
        ScopeTemplateSequence,
        ScopeInfoInsertTrigger,
        ScopeTemplateInsertTrigger,
        GetNewTimestampProcedure,
        UpdateScopeInfoProcedure,
        GetNewTimestampFunction,

        // per-table objects
        Table,
        TrackingTable,
        InsertTrigger,
        UpdateTrigger,
        DeleteTrigger,
        SelectChangesProcedure,
        SelectRowProcedure,
        ApplyInsertProcedure,
        ApplyUpdateProcedure,
        ApplyDeleteProcedure,
        InsertMetadataProcedure,
        UpdateMetadataProcedure,
        DeleteMetadataProcedure
    }

    /// <summary>
    /// The kind of database object that holds a sync object.
    /// </summary>
    public enum DatabaseObjectType
    {
        Table,
        Trigger,
        InternalTrigger,
        Procedure,
        Sequence,
        Function
    }

    /// <summary>
    /// What a SyncScopeProvisioning provisions: a scope or a template. Default provisions a scope.
    /// </summary>
    public enum SyncScopeProvisioningType
    {
        Scope,
        Template,
        Default = Scope
    }
}
