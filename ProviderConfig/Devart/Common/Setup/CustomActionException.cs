/*
 * Exception that wraps another exception, reusing its message (empty when it is null) and keeping
 * an extra hypothesis string that is readable through Hypothesis.
 */
using System;
using System.Security.Permissions;
using System.Security;
using System.Windows.Forms;

namespace Devart.Common.Setup
{
  class CustomActionException : Exception
  {
    private readonly string hypothesis;

    public CustomActionException(Exception ex, string hypothesis)
      : base((ex == null) ? string.Empty : ex.Message, ex)
    {
      this.hypothesis = hypothesis;
    }

    public string Hypothesis
    {
      get { return this.hypothesis; }
    }
  }
}
