/*
 * Base exception with a settable IsFromTransport flag, which the parameterless constructor leaves
 * false.
 */
using System;

namespace Alnero.Common
{
  public class BaseException : Exception
  {
    public BaseException() { }
    public BaseException(string message, bool fromTransport)
      : base(message)
    {
      m_bFromTransport = fromTransport;
    }

    public bool IsFromTransport { get { return m_bFromTransport; } set { m_bFromTransport = value; } }

    private bool m_bFromTransport = false;
  }
}
