using System;

namespace FoldDeck.Core.Host
{
    /// <summary>
    /// Tag is a short area name such as "usb" or "discovery" that groups related messages.
    /// </summary>
    public interface IHostLog
    {
        void Info(string tag, string message);
        void Warn(string tag, string message);
        void Error(string tag, string message, Exception? exception = null);
    }
}
