/*
 * Adds Initialize to the caller surface; it takes the callback that maps an incoming
 * CallBaseRequest to a CallBaseResponse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ElleZo.Shared.Framing.Calls;

namespace ElleZo.UserInterface.FrontGuiCommunication
{
    public interface ISharedCommunicationBase : ISharedCommunicationCallerBase
    {
        void Initialize(Func<(CallBaseRequest Request, CancellationToken CancellationToken), Task<CallBaseResponse>> callback);
    }
}
