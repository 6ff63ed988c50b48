using System;
using System.Collections.Generic;
using System.Text;
using wolfSSL.CSharp;
using Xunit;

namespace ElleZo.Tests.Dtls;

/// <summary>
/// wolfSSL's Init and Cleanup are process-wide, so every test that uses the library runs in this
/// one collection, one after another.
/// </summary>
[CollectionDefinition("wolfSSL", DisableParallelization = true)]
public class WolfSslCollection
{
}

[Collection("wolfSSL")]
public class WolfSslTests
{
    /// <summary>
    /// Set up as TunnelContainerManager does it (logging callback kept in a field, Init, Cleanup);
    /// the wrapper's own messages reach the callback while a context and a session live and die.
    /// </summary>
    [Fact]
    public void InitLoggingAndCleanup()
    {
        var messages = new List<(int, string)>();
        WolfSsl.loggingCb callback = (lvl, msg) => messages.Add((lvl, msg.ToString()));
        WolfSsl.SetLogging(callback);
        try
        {
            Assert.Equal(WolfSsl.SUCCESS, WolfSsl.Init());

            IntPtr ctx = WolfSsl.CtxDtlsNew(WolfSsl.UseDtlsV12Client());
            WolfSsl.Free(WolfSsl.NewSSl(ctx));
            WolfSsl.CtxFree(ctx);

            Assert.Equal(WolfSsl.SUCCESS, WolfSsl.Cleanup());
        }
        finally
        {
            WolfSsl.SetLogging(null);
        }

        Assert.Contains((WolfSsl.INFO_LOG, "freeing ssl handle"), messages);
        Assert.Contains((WolfSsl.INFO_LOG, "freeing ctx handle"), messages);
    }
}
