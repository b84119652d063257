using System;

namespace VirgoRT.Device
{
    /// <summary>
    /// A message to or from the EFEM controller.
    /// </summary>
    public interface IEfemMessage
    {
    }

    /// <summary>
    /// A message of a hardware protocol.
    /// </summary>
    public interface IHardwareMessage
    {
    }

    /// <summary>
    /// Sends messages to the controller and turns its replies into command, event and error
    /// notifications.
    /// </summary>
    internal interface IMessageHandler
    {
        bool IsCompleted { get; }

        event EventHandler<EfemActionArgs> CommandUpdated;
        event EventHandler<EfemEventArgs> EventUpdated;
        event EventHandler<EfemErrorArgs> ErrorOccurred;

        void Send(IEfemMessage msg);
        void ReceiveMessage(string sRec);
    }
}
