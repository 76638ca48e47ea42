/*
 * Serializable severity for notification messages, numbered from Error as 0.
 */
using System;

namespace CymeVio.NotifyMsgs
{
    [Serializable()]
    public enum MessageType
    {
        Error = 0,
        Warning,
        Information
    }
}
