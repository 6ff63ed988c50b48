using System.Net.Sockets;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.Net;

/// <summary>
/// One reusable receive of a datagram, awaited as a task of the number of bytes received.
/// </summary>
public sealed class UdpAwaitableSocketAsyncEventArgs : SocketAsyncEventArgs
{
    private TaskCompletionSource<int> taskCompletionSource;

    public Task<int> DoReceiveFromAsync(Socket socket)
    {
        taskCompletionSource = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A false return means the receive completed synchronously and Completed is not raised.
        if (!socket.ReceiveFromAsync(this))
        {
            OnCompleted(this);
        }
        return taskCompletionSource.Task;
    }

    protected override void OnCompleted(SocketAsyncEventArgs e)
    {
        if (e.SocketError == SocketError.Success)
        {
            taskCompletionSource.TrySetResult(e.BytesTransferred);
        }
        else
        {
            taskCompletionSource.TrySetException(new SocketException((int)e.SocketError));
        }
    }
}
