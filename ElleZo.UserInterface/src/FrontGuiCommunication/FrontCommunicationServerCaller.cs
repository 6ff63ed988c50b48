/*
 * Wraps the front communication server for callers that need the GUI process connected. Calls and
 * connection state pass straight through. EnsureGuiConnected launches the GUI process, shown or
 * hidden, then waits until the server raises its connection change event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using ElleZo.Shared.Framing.Calls;

namespace ElleZo.UserInterface.FrontGuiCommunication
{
	public sealed class FrontCommunicationServerCaller : IFrontCommunicationServerCaller
	{
		public FrontCommunicationServerCaller(IFrontCommunicationServer frontCommunicationServer,
			Func<IGuiProcessLauncher> funcGuiProcessLauncher)
		{
			this.frontCommunicationServer =
				frontCommunicationServer ?? throw new ArgumentNullException(nameof(frontCommunicationServer));
			this.funcGuiProcessLauncher =
				funcGuiProcessLauncher ?? throw new ArgumentNullException(nameof(funcGuiProcessLauncher));
		}

		public async Task<TResponse> Call<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
			where TRequest : CallBaseRequest where TResponse : CallBaseResponse
		{
			return await frontCommunicationServer.Call<TRequest, TResponse>(request, cancellationToken)
				.ConfigureAwait(false);
		}

		public async ValueTask EnsureGuiConnected(bool showGui, CancellationToken cancellationToken)
		{
			if (IsConnected)
				return;

			var isConnectedEvent = new AsyncManualResetEvent();

			void onIsConnectedChanged(object sender, EventArgs e)
			{
				isConnectedEvent.Set();
			}

			// The handler is attached before the second IsConnected check. A connection that lands
			// between the first check and the subscription is then caught by the check or by the
			// event.
			IsConnectedChanged += onIsConnectedChanged;
			try
			{
				if (IsConnected)
					return;

				if (showGui)
					await funcGuiProcessLauncher().LaunchGuiProcess(cancellationToken).ConfigureAwait(false);
				else
					await funcGuiProcessLauncher().LaunchGuiProcessSilently(cancellationToken).ConfigureAwait(false);

				// Any change of connection state sets the event, not only a change to connected.
				// The wait ends there or on cancellation.
				await isConnectedEvent.WaitAsync(cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				IsConnectedChanged -= onIsConnectedChanged;
			}
		}

		public bool IsConnected => frontCommunicationServer.IsConnected;

		public event EventHandler<EventArgs> IsConnectedChanged
		{
			add => frontCommunicationServer.IsConnectedChanged += value;
			remove => frontCommunicationServer.IsConnectedChanged -= value;
		}

		private readonly IFrontCommunicationServer frontCommunicationServer;
		private readonly Func<IGuiProcessLauncher> funcGuiProcessLauncher;
	}
}
