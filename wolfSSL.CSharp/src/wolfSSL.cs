/*
 * Runs a DTLS client session through the native wolfSSL library over a transport the caller owns,
 * so the library never touches a socket. Native context and session pointers are kept inside
 * pinned managed handle objects, and callers hold only the GCHandle IntPtr, which unwrap_ctx and
 * unwrap_ssl turn back into the native pointer. The expected order is Init, UseDtlsV12Client,
 * CtxDtlsNew, NewSSl, SetDtlsConnectIo, then Connect, Read and Write, and finally Shutdown, Free,
 * CtxFree and Cleanup. Outgoing records leave through the static send callback into the caller's
 * send action. Incoming datagrams are pulled by the receive callback from the caller's concurrent
 * queue.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;

using ElleZo.Common;

namespace wolfSSL.CSharp
{
    public class WolfSsl
    {
        /// <summary>
        /// Every DllImport below resolves against this name, so the native library must be loadable
        /// under it.
        /// </summary>
        private const string wolfssl_dll = "wolfssl.dll";
        private const int WC_WAIT = 6000000;

        public static readonly int SSL_FILETYPE_PEM = 1;
        public static readonly int SSL_FILETYPE_ASN1 = 2;
        public static readonly int SSL_FILETYPE_RAW = 3;

        /// <summary>
        /// These are bit flags (1, 2, 4, 8) and can be OR-ed together, e.g. SSL_VERIFY_PEER |
        /// SSL_VERIFY_FAIL_IF_NO_PEER_CERT gives 3.
        /// </summary>
        public static readonly int SSL_VERIFY_NONE = 0;
        public static readonly int SSL_VERIFY_PEER = 1;
        public static readonly int SSL_VERIFY_FAIL_IF_NO_PEER_CERT = 2;
        public static readonly int SSL_VERIFY_CLIENT_ONCE = 4;
        public static readonly int SSL_VERIFY_FAIL_EXCEPT_PSK = 8;

        /* I/O callback error codes */
        public static readonly int CBIO_ERR_GENERAL = -1;  /* general unexpected err */
        /// <summary>
        /// Read and write retry share the value -2, so the native side sees a single try-again code
        /// whichever direction stalled; wolfSSL_dtlsCbIORecv returns it when no datagram is queued.
        /// </summary>
        public static readonly int CBIO_ERR_WANT_READ = -2; /* need to call read  again */
        public static readonly int CBIO_ERR_WANT_WRITE = -2; /* need to call write again */
        public static readonly int CBIO_ERR_CONN_RST = -3;  /* connection reset */
        public static readonly int CBIO_ERR_ISR = -4;  /* interrupt */
        public static readonly int CBIO_ERR_CONN_CLOSE = -5; /* connection closed or epipe */
        public static readonly int CBIO_ERR_TIMEOUT = -6;    /* socket timeout */

        /// <summary>
        /// These levels reach a loggingCb as its lvl argument, both from native logging and from
        /// this class's own log helper, which uses ERROR_LOG and INFO_LOG.
        /// </summary>
        public static readonly int ERROR_LOG = 0;
        public static readonly int INFO_LOG = 1;
        public static readonly int ENTER_LOG = 2;
        public static readonly int LEAVE_LOG = 3;
        public static readonly int OTHER_LOG = 4;  /* debug logging in external software */

        /// <summary>
        /// Cdecl matches the native calling convention. Any instance handed to native code must
        /// stay reachable for as long as native code may call it, which is why delegates are held
        /// in GCHandles or static fields.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void loggingCb(int lvl, StringBuilder msg);

        /// <summary>
        /// Holds a native context pointer together with GCHandles to the delegates registered on
        /// it, so the garbage collector cannot collect a delegate whose function pointer native
        /// code still holds. CtxDtlsNew pins an instance, and that handle's IntPtr is what callers
        /// pass as ctx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class ctx_handle
        {
            private GCHandle rec_cb;
            private GCHandle snd_cb;
            private GCHandle psk_cb;
            private GCHandle log_cb;
            /// <summary>
            /// Raw native context pointer. It is reached only through unwrap_ctx or get_ctx and is
            /// never returned to callers directly.
            /// </summary>
            private IntPtr ctx;

            public void set_receive(GCHandle input)
            {
                rec_cb = input;
            }

            public GCHandle get_receive()
            {
                return rec_cb;
            }

            public void set_send(GCHandle input)
            {
                snd_cb = input;
            }

            public GCHandle get_send()
            {
                return snd_cb;
            }

            public void set_psk(GCHandle input)
            {
                psk_cb = input;
            }

            public GCHandle get_psk()
            {
                return psk_cb;
            }

            public void set_log(GCHandle input)
            {
                log_cb = input;
            }

            public GCHandle get_log()
            {
                return log_cb;
            }

            public void set_ctx(IntPtr input)
            {
                ctx = input;
            }

            public IntPtr get_ctx()
            {
                return ctx;
            }

            /// <summary>
            /// Releases only the delegate handles, never the native context; CtxFree calls
            /// wolfSSL_CTX_free before this. Each slot is compared with default first because
            /// GCHandle.Free throws on a handle that was never allocated, e.g. psk_cb when no PSK
            /// delegate was stored.
            /// </summary>
            public void free()
            {
                WolfSsl.log(WolfSsl.INFO_LOG, "freeing ctx handle");
                if (!EqualityComparer<GCHandle>.Default.Equals(rec_cb, default))
                {
                    rec_cb.Free();
                }
                if (!EqualityComparer<GCHandle>.Default.Equals(snd_cb, default))
                {
                    snd_cb.Free();
                }
                if (!EqualityComparer<GCHandle>.Default.Equals(psk_cb, default))
                {
                    psk_cb.Free();
                }
                if (!EqualityComparer<GCHandle>.Default.Equals(log_cb, default))
                {
                    log_cb.Free();
                }
            }
        }

        /// <summary>
        /// Session counterpart of ctx_handle. NewSSl pins an instance, and every session method
        /// takes that handle's IntPtr as ssl.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class ssl_handle
        {
            /// <summary>
            /// Handle to the DTLS_con created by SetDtlsConnectIo. Its IntPtr is the ctx argument
            /// both I/O callbacks receive, and Write reads it back to reset the write context.
            /// </summary>
            private GCHandle fd_pin;
            private GCHandle psk_cb;
            private IntPtr ssl;

            public void set_fd(GCHandle input)
            {
                fd_pin = input;
            }

            public GCHandle get_fd()
            {
                return fd_pin;
            }

            public void set_psk(GCHandle input)
            {
                psk_cb = input;
            }

            public GCHandle get_psk()
            {
                return psk_cb;
            }

            public void set_ssl(IntPtr input)
            {
                ssl = input;
            }

            public IntPtr get_ssl()
            {
                return ssl;
            }

            /// <summary>
            /// Releases the DTLS_con and PSK handles. Free calls wolfSSL_free on the native session
            /// first, so no callback can still be handed the DTLS_con after its handle is released
            /// here.
            /// </summary>
            public void free()
            {
                WolfSsl.log(WolfSsl.INFO_LOG, "freeing ssl handle");
                if (!EqualityComparer<GCHandle>.Default.Equals(fd_pin, default))
                {
                    fd_pin.Free();
                }
                if (!EqualityComparer<GCHandle>.Default.Equals(psk_cb, default))
                {
                    psk_cb.Free();
                }
            }
        }


        /// <summary>
        /// The native side passes the record buffer, its size and the ctx set through SetIOReadCtx
        /// or SetIOWriteCtx. A callback returns the number of bytes moved or one of the CBIO_ERR
        /// codes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CallbackIORecv_delegate(IntPtr ssl, IntPtr buf, int sz, IntPtr ctx);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CallbackIOSend_delegate(IntPtr ssl, IntPtr buf, int sz, IntPtr ctx);


        /// <summary>
        /// PSK callback shapes: the server form receives the peer's identity and fills key up to
        /// max_sz, and the client form also writes the identity; both return the key length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate uint psk_delegate(IntPtr ssl, [MarshalAs(UnmanagedType.LPStr)] string identity, IntPtr key, uint max_sz);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate uint psk_client_delegate(IntPtr ssl, [MarshalAs(UnmanagedType.LPStr)] string hint, IntPtr identity, uint id_max_len, IntPtr key, uint max_sz);

        /// <summary>
        /// Per-session bridge between native I/O and the caller. The send callback passes each
        /// outgoing record to TryQueueSendPacket as its own pooled buffer, and the receive callback
        /// takes exactly one datagram per call from ReceiveQueue. Both members start null and are
        /// filled by SetDtlsConnectIo.
        /// </summary>
        public class DTLS_con
        {
            public Action<ByteArrayPool> TryQueueSendPacket { get; set; } = null;
            public ConcurrentQueue<ByteArrayPool> ReceiveQueue { get; set; } = null;
        }

        /// <summary>
        /// Native calls report 1 on success; the wrappers compare results with SUCCESS and return
        /// FAILURE from their catch blocks.
        /// </summary>
        public static readonly int SUCCESS = 1;
        public static readonly int FAILURE = 0;
        public static readonly int FATAL_ERROR = -1;

        /// <summary>
        /// Values returned by GetErrorCode: retry once more input is queued (2), retry once output
        /// can proceed (3), or the peer closed the session cleanly (6).
        /// </summary>
        public static readonly int WOLFSSL_ERROR_WANT_READ = 2;
        public static readonly int WOLFSSL_ERROR_WANT_WRITE = 3;
        public static readonly int WOLFSSL_ERROR_ZERO_RETURN = 6;

        /// <summary>
        /// All imports are cdecl. Where a StringBuilder is passed, native code writes into it, so
        /// its capacity must cover the output.
        /// </summary>
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_Init();
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_Cleanup();
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr wolfDTLSv1_client_method();
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr wolfDTLSv1_2_client_method();

        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_CTX_SetIORecv(IntPtr ctx, CallbackIORecv_delegate recv);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_SetIOReadCtx(IntPtr ssl, IntPtr rctx);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr wolfSSL_GetIOReadCtx(IntPtr ssl);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_CTX_SetIOSend(IntPtr ctx, CallbackIOSend_delegate send);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_SetIOWriteCtx(IntPtr ssl, IntPtr wctx);

        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr wolfSSL_CTX_new(IntPtr method);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_CTX_free(IntPtr ctx);

        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_set_psk_server_callback(IntPtr ssl, psk_delegate psk_cb);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_CTX_set_psk_server_callback(IntPtr ctx, psk_delegate psk_cb);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_CTX_set_psk_client_callback(IntPtr ctx, psk_client_delegate psk_cb);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_CTX_use_psk_identity_hint(IntPtr ctx, StringBuilder identity);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr wolfSSL_new(IntPtr ctx);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_connect(IntPtr ssl);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_read(IntPtr ssl, IntPtr buf, int sz);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_write(IntPtr ssl, IntPtr buf, int sz);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_shutdown(IntPtr ssl);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void wolfSSL_free(IntPtr ssl);
        /// <summary>
        /// These native setters take a raw pointer and a length, so SetSessionId and
        /// SetPreMasterSecret first copy the managed arrays into unmanaged memory.
        /// </summary>
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int ellezo_wolfSSL_SetSessionId(IntPtr ssl, IntPtr id, int sz);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int ellezo_wolfSSL_SetPreMasterSecret(IntPtr ssl, IntPtr secret, int sz);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int ellezo_wolfSSL_GetDtlsOverheadLen(IntPtr ssl);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern uint ellezo_wolfSSL_GetWolfsslMaxMtu();
        /// <summary>
        /// Native code writes the version text into the builder, limited by versionSz, and the bool
        /// result reports the outcome.
        /// </summary>
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern bool ellezo_wolfSSL_GetWolfsslVersion([MarshalAs(UnmanagedType.LPStr)] StringBuilder version, int versionSz);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_GetOutputSize(IntPtr ssl, int plaintextSize);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_GetMaxOutputSize(IntPtr ssl);

        /// <summary>
        /// get_current_timeout reports the retransmit timer in seconds. got_timeout tells the
        /// library that this timer expired, so calling it also makes the library retransmit its
        /// last flight.
        /// </summary>
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_dtls_get_current_timeout(IntPtr ssl);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_dtls_got_timeout(IntPtr ssl);

        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_CTX_set_cipher_list(IntPtr ctx, StringBuilder ciphers);

        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_set_cipher_list(IntPtr ssl, [MarshalAs(UnmanagedType.LPStr)] string ciphers);

        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_get_ciphers(StringBuilder ciphers, int sz);

        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern IntPtr wolfSSL_CIPHER_get_name(IntPtr cipher);

        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr wolfSSL_get_current_cipher(IntPtr ssl);

        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern IntPtr wolfSSL_get_version(IntPtr ssl);

        /// <summary>
        /// The text is written into errOut, which must have room for it; GetError passes an
        /// 80-character builder.
        /// </summary>
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern IntPtr wolfSSL_ERR_error_string(uint err, StringBuilder errOut);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_get_error(IntPtr ssl, int err);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_Debugging_ON();
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_Debugging_OFF();
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern void wolfSSL_SetLoggingCb(loggingCb loggingCb);
        [DllImport(wolfssl_dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int wolfSSL_CTX_SetMinDhKey_Sz(IntPtr ctx, short size);

        /// <summary>
        /// Reverses the GCHandle.ToIntPtr done in CtxDtlsNew. A zero pointer makes FromIntPtr
        /// throw, so public callers that want an ArgumentNullException check for zero first. A
        /// handle whose target is not a ctx_handle fails the cast, and Zero is returned only when
        /// the target is null.
        /// </summary>
        private static IntPtr unwrap_ctx(IntPtr ctx)
        {
            GCHandle gch = GCHandle.FromIntPtr(ctx);
            ctx_handle gch_ctx = (ctx_handle)gch.Target;
            if (gch_ctx == null)
            {
                return IntPtr.Zero;
            }
            return gch_ctx.get_ctx();
        }

        /// <summary>
        /// Same unwrapping for session handles made by NewSSl; the returned native pointer is what
        /// every wolfSSL session call takes.
        /// </summary>
        private static IntPtr unwrap_ssl(IntPtr ssl)
        {
            GCHandle gch = GCHandle.FromIntPtr(ssl);
            ssl_handle gch_ssl = (ssl_handle)gch.Target;
            if (gch_ssl == null)
            {
                return IntPtr.Zero;
            }
            return gch_ssl.get_ssl();
        }

        /* a simple wrapper for the client send case here */
        static int wolfSSL_dtlsCbIOSend(IntPtr ssl, IntPtr buf, int sz, IntPtr ctx)
        {
            // Each native call carries one complete DTLS record, which is sent as one datagram. A
            // size of zero or less is rejected before the ctx is touched.
            if (sz <= 0)
            {
                log(ERROR_LOG, "wolfssl dtls send error, size less than 0");
                return CBIO_ERR_GENERAL;
            }

            try
            {
                GCHandle userSource = GCHandle.FromIntPtr(ctx);
                DTLS_con dtlsContext = (DTLS_con)userSource.Target;

                // The packet must outlive this call, so the native bytes are copied into a fresh
                // pooled buffer of exactly sz bytes, and that buffer is handed on to the caller's
                // send action.
                ByteArrayPool packetToSend = new ByteArrayPool(sz);
                Marshal.Copy(buf, packetToSend.ByteArray, 0, packetToSend.ActualLength);

                dtlsContext.TryQueueSendPacket?.Invoke(packetToSend);
                // Returning the full copied length tells the library the whole record went out,
                // e.g. sz 77 returns 77. If TryQueueSendPacket is null, the ?. skips the call and
                // the same length is still returned.
                return packetToSend.ActualLength;
            }
            catch (Exception ex)
            {
                // Any exception, including a bad ctx handle or a throw inside the send action, is
                // reported as a closed connection rather than as a retry.
                log(ERROR_LOG, "socket connection issue " + ex.ToString());
                return CBIO_ERR_CONN_CLOSE;
            }
        }

        /* a simple wrapper for the client read case here */
        static int wolfSSL_dtlsCbIORecv(IntPtr ssl, IntPtr buf, int sz, IntPtr ctx)
        {
            // Hands at most one queued datagram to the library per call and never splits a
            // datagram across calls.
            if (sz <= 0)
            {
                log(ERROR_LOG, "wolfssl dtls receive error, size less than 0");
                return CBIO_ERR_GENERAL;
            }

            try
            {
                GCHandle userSource = GCHandle.FromIntPtr(ctx);
                DTLS_con dtlsContext = (DTLS_con)userSource.Target;

                ByteArrayPool receivedMessage;

                // An empty queue does not block: the library's connect or read returns,
                // GetErrorCode then reports WOLFSSL_ERROR_WANT_READ, and the caller retries after
                // enqueuing more datagrams.
                if (!dtlsContext.ReceiveQueue.TryDequeue(out receivedMessage))
                {
                    return CBIO_ERR_WANT_READ;
                }

                // A datagram larger than the library's buffer cannot be delivered in parts, so it
                // is rejected with a general error.
                if (receivedMessage.ActualLength > sz)
                {
                    log(ERROR_LOG, "wolfssl DTLS packet received was bigger than buffer");
                    receivedMessage.ReturnToPool();
                    return CBIO_ERR_GENERAL;
                }

                // An empty datagram is reported as "no data yet", so a zero-length read never
                // reaches the library.
                if(receivedMessage.ActualLength == 0)
                {
                    log(ERROR_LOG, "Received 0 bytes from server");
                    receivedMessage.ReturnToPool();
                    return CBIO_ERR_WANT_READ;
                }

                // For example, a 60-byte datagram with sz 16384 copies 60 bytes into buf, and 60
                // is returned.
                Marshal.Copy(receivedMessage.ByteArray, 0, buf, receivedMessage.ActualLength);
                receivedMessage.ReturnToPool();

                return receivedMessage.ActualLength;
            }
            catch (Exception ex)
            {
                log(ERROR_LOG, "socket read issue " + ex.ToString());
                return CBIO_ERR_CONN_CLOSE;
            }
        }

        /*********************************** DTLS ***********************************/
        /*********************************** DTLS ***********************************/

        // Gets the current DTLS timeout value in seconds
        public static TimeSpan GetWolfSslTimeout(IntPtr ssl)
        {
            // Converts the native seconds value to a TimeSpan, e.g. 1 becomes one second. Any
            // failure, including an invalid handle, is rethrown as InvalidOperationException with
            // the cause attached.
            try
            {
                int timeoutValue = wolfSSL_dtls_get_current_timeout(UnPackSslPointerAndValidateValue(ssl));
                return TimeSpan.FromSeconds(timeoutValue);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("failed to retrieve timeout value", ex);
            }
        }

        // See if the timeout currently stored in wolfSSL has been reached
        public static bool IsWolfSslTimeoutValid(IntPtr ssl)
        {
            try
            {
                // Returns true only when the native call reports SUCCESS. Because got_timeout also
                // triggers a retransmit, this is not a side-effect-free check.
                int timeoutStatusCode = wolfSSL_dtls_got_timeout(UnPackSslPointerAndValidateValue(ssl));
                return timeoutStatusCode == WolfSsl.SUCCESS;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("failed to validate timeout", ex);
            }
        }

        /// <summary>
        /// Creates a native session from a context handle made by CtxDtlsNew. The session inherits
        /// the context's I/O callbacks but still needs SetDtlsConnectIo before Connect so those
        /// callbacks get a DTLS_con. The result is a pinned handle that must later be released with
        /// Free.
        /// </summary>
        public static IntPtr NewSSl(IntPtr ctx)
        {
            if(ctx == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ctx));
            }

            IntPtr ctxInForm = unwrap_ctx(ctx);
            if (ctxInForm == IntPtr.Zero)
            {
                throw new ArgumentException("new_ssl ctx unwrap error");
            }
            ssl_handle gch_ssl = new ssl_handle();
            gch_ssl.set_ssl(wolfSSL_new(ctxInForm));
            if (gch_ssl.get_ssl() == IntPtr.Zero)
            {
                // A null result from wolfSSL_new is reported as out of memory.
                throw new OutOfMemoryException("Could not create WolfSSL Session");
            }
            return GCHandle.ToIntPtr(GCHandle.Alloc(gch_ssl, GCHandleType.Pinned));
        }

        /* Connects and does handshake with server through wolfSSL and returns
         * 1 for success or and integer indicating error.
         */
        public static int Connect(IntPtr ssl)
        {
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            // The handshake runs through the I/O callbacks, so it returns early whenever the
            // receive queue runs empty. The caller then checks GetErrorCode for
            // WOLFSSL_ERROR_WANT_READ, enqueues more datagrams and calls Connect again until it
            // returns SUCCESS.
            return wolfSSL_connect(UnPackSslPointerAndValidateValue(ssl));
        }

        /// <summary>
        /// Rents a pooled buffer of sz bytes and lets the native read decrypt at most sz bytes into
        /// it. On a positive count, ShrinkTo hands the buffer to the caller, who then owns
        /// returning it to the pool; for 0 or a negative result, null is returned and GetErrorCode
        /// tells a retry apart from a failure. Example: sz 1500 and a 200-byte record gives
        /// ShrinkTo(200).
        /// </summary>
        public static unsafe ByteArrayPool? Read(IntPtr ssl, int sz)
        {
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            IntPtr sslInForm = unwrap_ssl(ssl);

            ByteArrayPool? fetchedBytes = null;

            if (sslInForm == IntPtr.Zero)
            {
                throw new ArgumentException("read ssl unwrap error");
            }
            ByteArrayPool responseReceived = new ByteArrayPool(sz);

            // The flag makes sure the rented buffer goes back to the pool on every path except the
            // one where ownership passed to the caller, including when the pin or the native call
            // throws.
            bool returnRentedBytes = true;

            try
            {
                // Pinning stops the array from moving while native code writes into it through the
                // raw pointer.
                using (var h = responseReceived.ByteArray.AsMemory().Pin())
                {
                    IntPtr bytesForWolfSsl = (IntPtr)h.Pointer;

                    int dataLength = wolfSSL_read(sslInForm, bytesForWolfSsl, sz);

                    if (dataLength > 0)
                    {
                        fetchedBytes = responseReceived.ShrinkTo(dataLength);
                        returnRentedBytes = false;
                    }
                }
            }
            finally
            {
                if (returnRentedBytes)
                {
                    responseReceived.ReturnToPool();
                }
            }

            return fetchedBytes;
        }

        public static void Free(IntPtr ssl)
        {
            // Works in three steps: the native session is freed first so no callback can run
            // against a released DTLS_con, then the inner handles, then the session handle itself.
            // A zero pointer throws from FromIntPtr, and the context is not touched; CtxFree
            // releases it separately.
            GCHandle gch = GCHandle.FromIntPtr(ssl);
            ssl_handle gch_ssl = (ssl_handle)gch.Target;

            /* free main SSL attributes */
            wolfSSL_free(gch_ssl.get_ssl());

            /* free handle and set all internal pointers to null */
            gch_ssl.free();

            /* GCHandle memory free last */
            gch.Free();
        }

        public static int Shutdown(IntPtr ssl)
        {
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            // Shutdown sends the close notification through the send callback and returns the
            // native result without interpreting it.
            IntPtr sslInForm = unwrap_ssl(ssl);
            if (sslInForm == IntPtr.Zero)
            {
                throw new ArgumentException("shutdown ssl unwrap error");
            }
            return wolfSSL_shutdown(sslInForm);
        }

        public static IntPtr CtxDtlsNew(IntPtr method)
        {
            // Takes the method pointer from UseDtlsV12Client; a zero method or a native allocation
            // failure ends up here as OutOfMemoryException.
            IntPtr wolfsslContext = wolfSSL_CTX_new(method);
            if (wolfsslContext == IntPtr.Zero)
            {
                throw new OutOfMemoryException("Could not create new WolfSSL context");
            }

            // Callbacks are registered on the context so every session made from it inherits them.
            // Each delegate is held by a normal GCHandle in the ctx_handle until CtxFree, and the
            // ctx_handle itself is pinned and returned as the caller's ctx.
            ctx_handle gchCtx = new ctx_handle();
            gchCtx.set_ctx(wolfsslContext);

            /* register the wrapper for I/O callbacks */
            CallbackIORecv_delegate recv_delegate = new CallbackIORecv_delegate(wolfSSL_dtlsCbIORecv);
            gchCtx.set_receive(GCHandle.Alloc(recv_delegate));
            wolfSSL_CTX_SetIORecv(wolfsslContext, recv_delegate);

            CallbackIOSend_delegate send_delegate = new CallbackIOSend_delegate(wolfSSL_dtlsCbIOSend);
            gchCtx.set_send(GCHandle.Alloc(send_delegate));
            wolfSSL_CTX_SetIOSend(wolfsslContext, send_delegate);

            /* logging */
            gchCtx.set_log(GCHandle.Alloc(debugLogCallback));
            WolfSsl.wolfSSL_SetLoggingCb(debugLogCallback);

            return GCHandle.ToIntPtr(GCHandle.Alloc(gchCtx, GCHandleType.Pinned));
        }

        public static void CtxFree(IntPtr ctx)
        {
            // Frees the native context, then the delegate handles, then the context handle.
            // Errors, such as a zero pointer, are logged instead of thrown.
            try
            {
                GCHandle gch = GCHandle.FromIntPtr(ctx);
                ctx_handle gch_ctx = (ctx_handle)gch.Target;

                wolfSSL_CTX_free(gch_ctx.get_ctx());

                gch_ctx.free();
                gch.Free();
            }
            catch (Exception ex)
            {
                log(ERROR_LOG, "wolfssl ctx free error " + ex.ToString());
            }
        }

        /// <summary>
        /// The hint is passed to native code as-is, and the native result is returned unchanged.
        /// </summary>
        public static int CtxUsePskIdentityHint(IntPtr ctx, StringBuilder hint)
        {
            IntPtr ctxInForm = unwrap_ctx(ctx);
            if (ctxInForm == IntPtr.Zero)
            {
                throw new ArgumentException("CTX use psk identity hint unwrap error");
            }

            return wolfSSL_CTX_use_psk_identity_hint(ctxInForm, hint);
        }

        /// <summary>
        /// Must run after NewSSl and before Connect. It wraps the send action and the receive queue
        /// in one DTLS_con, keeps that object reachable through a GCHandle stored as the session's
        /// fd_pin, and passes the same handle IntPtr as both the read and the write context, so
        /// both callbacks reach the same object.
        /// </summary>
        public static void SetDtlsConnectIo(IntPtr ssl, Action<ByteArrayPool> tryQueueSendPacket, ConcurrentQueue<ByteArrayPool> queue)
        {
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            if(tryQueueSendPacket == null)
            {
                throw new ArgumentNullException(nameof(tryQueueSendPacket));
            }

            if(queue == null)
            {
                throw new ArgumentNullException(nameof(queue));
            }

            GCHandle ssl_handle_gch = GCHandle.FromIntPtr(ssl);
            ssl_handle gch_ssl = (ssl_handle)ssl_handle_gch.Target;

            /* set context of callbacks with address of allocated structure */
            DTLS_con con = new DTLS_con();
            con.TryQueueSendPacket = tryQueueSendPacket;
            con.ReceiveQueue = queue;
            GCHandle fd_pin = GCHandle.Alloc(con);
            gch_ssl.set_fd(fd_pin);
            IntPtr fd = GCHandle.ToIntPtr(fd_pin);
            wolfSSL_SetIOWriteCtx(gch_ssl.get_ssl(), fd);
            wolfSSL_SetIOReadCtx(gch_ssl.get_ssl(), fd);
        }

        public static int GetCiphers(StringBuilder list, int sz)
        {
            // Native code fills list with up to sz characters. An exception such as a missing
            // native library is logged and reported as FAILURE (0); Init, Cleanup and
            // UseDtlsV12Client follow the same pattern.
            try
            {
                return wolfSSL_get_ciphers(list, sz);
            }
            catch (Exception ex)
            {
                log(ERROR_LOG, "wolfssl get_ciphers error " + ex.ToString());
                return WolfSsl.FAILURE;
            }
        }

        public static int Init()
        {
            try
            {
                // Native initialisation must succeed before any context is created.
                return wolfSSL_Init();
            }
            catch (Exception ex)
            {
                log(ERROR_LOG, "wolfssl init error " + ex.ToString());
                return WolfSsl.FAILURE;
            }
        }

        public static int Cleanup()
        {
            try
            {
                return wolfSSL_Cleanup();
            }
            catch (Exception ex)
            {
                log(ERROR_LOG, "wolfssl cleanup error " + ex.ToString());
                return WolfSsl.FAILURE;
            }
        }

        public static IntPtr UseDtlsV12Client()
        {
            try
            {
                // A zero method pointer returned on failure makes CtxDtlsNew throw.
                return wolfDTLSv1_2_client_method();
            }
            catch (Exception ex)
            {
                log(ERROR_LOG, "wolfssl error " + ex.ToString());
                return IntPtr.Zero;
            }
        }
        public static void SetCipherList(IntPtr ssl, string list)
        {
            // Sets the cipher list for this one session; the string names ciphers separated by
            // colons. Any native result other than SUCCESS throws.
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            IntPtr sslInForm = unwrap_ssl(ssl);
            if (sslInForm == IntPtr.Zero)
            {
                throw new ArgumentException("wolfssl set_cipher_list error");
            }

            if (wolfSSL_set_cipher_list(sslInForm, list) != WolfSsl.SUCCESS)
            {
                throw new InvalidOperationException("wolfSSL_set_cipher_list could not be performed");
            }

        }

        /* simple wrapper for getting error code as a string */
        public static string GetError(IntPtr ssl)
        {
            // Reads the code for the last operation, asks for its text and returns "Error <code>
            // <text>". An unusable session handle returns a message instead of throwing.
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            IntPtr sslInForm = unwrap_ssl(ssl);
            if (sslInForm == IntPtr.Zero)
            {
                return "Error: No WolfSSL context to get error from.";
            }

            StringBuilder errMsg = new StringBuilder(32, 100);
            int err = wolfSSL_get_error(sslInForm, 0);
            // The 80 spaces give the builder the length the native call writes into.
            StringBuilder errStr = new StringBuilder(new string(' ', 80));

            wolfSSL_ERR_error_string((uint)err, errStr);
            errMsg.Append("Error " + err + " " + errStr);

            return errMsg.ToString();
        }

        public static void CtxSetMinDhKeySize(IntPtr ctx, short minDhKey)
        {
            // Unlike the session methods, there is no separate zero check here, so a zero ctx
            // throws from unwrap_ctx.
            IntPtr ctxInForm = unwrap_ctx(ctx);
            if (ctxInForm == IntPtr.Zero)
            {
                throw new ArgumentException("CTX SetMinDhKey_Sz error");
            }

            if (wolfSSL_CTX_SetMinDhKey_Sz(ctxInForm, minDhKey) != WolfSsl.SUCCESS)
            {
                throw new ArgumentException("Error in arguments to wolfSSL_CTX_SetMinDhKey_Sz");
            }
        }


        /********************* logging handling ******************************/
        /* all logging passed to internal logging callback set in
         * context of call back structure */
        public static void DebuggingON()
        {
            // Native debug output goes to whichever callback wolfSSL_SetLoggingCb registered last.
            wolfSSL_Debugging_ON();
        }

        public static void DebuggingOFF()
        {
            wolfSSL_Debugging_OFF();
        }

        /* takes in a function that matches the loggingCb interface to be used in
         * wolfSSLs logging function. if input function is null them NULL
         is set as the callback */
        public static void SetLogging(loggingCb input)
        {
            // Storing the delegate in a static field keeps it reachable while native code holds
            // it. The same delegate also receives this class's own messages through log, and
            // passing null silences both.
            internal_log = input;
            wolfSSL_SetLoggingCb(input);
        }

        /// <summary>
        /// While this is null, messages from log are dropped.
        /// </summary>
        private static loggingCb internal_log;

        /// <summary>
        /// Wraps the text in a StringBuilder to match the loggingCb signature and does nothing when
        /// no logger is set.
        /// </summary>
        private static void log(int lvl, string msg)
        {
            if (internal_log == null)
            {
                return;
            }

            StringBuilder sbMsg = new StringBuilder(msg);
            internal_log.Invoke(lvl, sbMsg);
        }

        /*********************** End Logging **********************************/

        public static void SetSessionId(IntPtr ssl, byte[] sessionId)
        {
            // Copies the id into an unmanaged buffer, calls the native setter and frees the buffer
            // in finally, even when the native call fails. A negative native result throws, and a
            // null array throws when its Length is read.
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentException("WolfSSL session is invalid");
            }

            IntPtr unwrappedSsl = unwrap_ssl(ssl);
            if (unwrappedSsl == IntPtr.Zero)
            {
                throw new ArgumentException("SetSessionId ssl unwrap error");
            }

            IntPtr sessionIdPointer = Marshal.AllocHGlobal(sessionId.Length);

            try
            {
                Marshal.Copy(sessionId, 0, sessionIdPointer, sessionId.Length);
                if (ellezo_wolfSSL_SetSessionId(unwrappedSsl, sessionIdPointer, sessionId.Length) < 0)
                {
                    throw new ArgumentException("SetSessionId error");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(sessionIdPointer);
            }
        }

        public static void SetPreMasterSecret(IntPtr ssl, byte[] preMasterSecret)
        {
            // Same copy, call and free sequence as SetSessionId, applied to the pre-master secret
            // bytes.
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            IntPtr unwrappedSsl = unwrap_ssl(ssl);
            if (unwrappedSsl == IntPtr.Zero)
            {
                throw new ArgumentException("SetPreMasterSecret ssl unwrap error");
            }

            IntPtr preMasterSecretPointer = Marshal.AllocHGlobal(preMasterSecret.Length);

            try
            {
                Marshal.Copy(preMasterSecret, 0, preMasterSecretPointer, preMasterSecret.Length);
                if (ellezo_wolfSSL_SetPreMasterSecret(unwrappedSsl, preMasterSecretPointer, preMasterSecret.Length) < 0)
                {
                    throw new ArgumentException("SetPreMasterSecret error");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(preMasterSecretPointer);
            }
        }

        public static int GetDtlsOverheadSize(IntPtr ssl)
        {
            // Returns the native per-record DTLS overhead for this session unchanged.
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            IntPtr unwrappedSsl = unwrap_ssl(ssl);
            if (unwrappedSsl == IntPtr.Zero)
            {
                throw new ArgumentException("GetDtlsOverheadSize ssl unwrap error");
            }

            return ellezo_wolfSSL_GetDtlsOverheadLen(unwrappedSsl);
        }

        public static uint GetMaxMtu()
        {
            // A library-wide value that needs no session.
            return ellezo_wolfSSL_GetWolfsslMaxMtu();
        }

        public static int GetErrorCode(IntPtr ssl)
        {
            // Returns the raw native code, to compare with WOLFSSL_ERROR_WANT_READ,
            // WOLFSSL_ERROR_WANT_WRITE or WOLFSSL_ERROR_ZERO_RETURN.
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            IntPtr unwrappedSsl = unwrap_ssl(ssl);
            if (unwrappedSsl == IntPtr.Zero)
            {
                throw new ArgumentException("wolfssl get_error_code error");
            }
            return wolfSSL_get_error(unwrappedSsl, 0);
        }

        public static int GetOutputSize(IntPtr ssl, int plaintextSize)
        {
            // Returns the native size of a record carrying plaintextSize bytes, or a negative
            // native error. Write sends one header byte in front of the data, so the plaintext it
            // sends is count plus one for offset 0.
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            IntPtr unwrappedSsl = unwrap_ssl(ssl);
            if (unwrappedSsl == IntPtr.Zero)
            {
                throw new ArgumentException("wolfssl get_error_code error");
            }
            return wolfSSL_GetOutputSize(unwrappedSsl, plaintextSize);
        }

        public static int GetMaxOutputSize(IntPtr ssl)
        {
            // Returns the largest plaintext the native session accepts in one record.
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            IntPtr unwrappedSsl = unwrap_ssl(ssl);
            if (unwrappedSsl == IntPtr.Zero)
            {
                throw new ArgumentException("wolfssl get_error_code error");
            }
            return wolfSSL_GetMaxOutputSize(unwrappedSsl);
        }

        /// <summary>
        /// Puts the header byte in front of the payload in a pooled buffer, pins it and writes it
        /// as one record. The native write encrypts the record and passes it to the send callback
        /// within the same call, so the buffer can go back to the pool right afterwards. Example:
        /// offset 0 and count 10 give an 11-byte buffer with the header at index 0 and a write of
        /// 11 bytes. The native byte count or error code is returned as-is.
        /// </summary>
        public static unsafe int Write(IntPtr ssl, byte header, byte[] data, int offset, int count)
        {
            if(ssl == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(ssl));
            }

            IntPtr sslInForm = unwrap_ssl(ssl);

            GCHandle ssl_handle_gch = GCHandle.FromIntPtr(ssl);
            ssl_handle gch_ssl = (ssl_handle)ssl_handle_gch.Target;
            GCHandle fd_pin = gch_ssl.get_fd();
            DTLS_con con = (DTLS_con)fd_pin.Target;
            IntPtr fd = GCHandle.ToIntPtr(fd_pin);
            // Points the session's write context at its DTLS_con again before every write.
            wolfSSL_SetIOWriteCtx(gch_ssl.get_ssl(), fd);

            if (sslInForm == IntPtr.Zero)
            {
                throw new ArgumentException("write ssl unwrap error");
            }
            int result;

            int lengthWithHeader = count + 1;

            ByteArrayPool bytesToSendToSecure = new ByteArrayPool(lengthWithHeader);

            try
            {
                bytesToSendToSecure.ByteArray[0] = header;

                Memory<byte> plaintext = bytesToSendToSecure.ByteArray.AsMemory();
                Memory<byte> payload = data.AsMemory();
                payload = payload.Slice(offset, count);
                payload.CopyTo(plaintext.Slice(1));

                // The pin keeps the buffer fixed while native code reads from it.
                using (var h = plaintext.Pin())
                {
                    IntPtr bytesForWolfSsl = (IntPtr)h.Pointer;
                    result = wolfSSL_write(sslInForm, bytesForWolfSsl, lengthWithHeader);
                }
            }
            finally
            {
                bytesToSendToSecure.ReturnToPool();
            }

            return result;
        }

        /// <summary>
        /// Shared unwrap-and-throw helper for the timeout methods and Connect; its error message is
        /// the same for all of them.
        /// </summary>
        private static IntPtr UnPackSslPointerAndValidateValue(IntPtr ssl)
        {
            IntPtr sslInForm = unwrap_ssl(ssl);
            if (sslInForm == IntPtr.Zero)
            {
                throw new ArgumentException("connect ssl unwrap error");
            }
            return sslInForm;
        }

        /// <summary>
        /// The one delegate of DebugLog that CtxDtlsNew installs; a static field keeps it reachable
        /// after CtxFree, since native logging holds it until another callback is set.
        /// </summary>
        private static readonly loggingCb debugLogCallback = new loggingCb(DebugLog);

        /// <summary>
        /// Default logging callback installed by CtxDtlsNew; it discards every message, so native
        /// logging stays silent until SetLogging installs another callback.
        /// </summary>
        private static void DebugLog(int logLevel, StringBuilder messageStringBuilder)
        {
        }

        public static string GetWolfSslVersion()
        {
            // A 255-character builder is passed with its capacity as the limit for the native
            // write.
            StringBuilder stringBuilder = new StringBuilder(255);
            if (!ellezo_wolfSSL_GetWolfsslVersion(stringBuilder, stringBuilder.Capacity))
            {
                return stringBuilder.ToString();
            }

            return null;
        }
    }
}
