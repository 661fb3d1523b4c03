/*
 * Sends one string to a local named-pipe server. SendPipe connects as a client and waits up to
 * five seconds for a server. It reads the server's greeting through StreamString and writes the
 * message only when the greeting equals defEchoStr. StreamString frames every string as a
 * two-byte, high-byte-first length followed by UTF-16 bytes. Any exception is logged, the pipe is
 * closed in every case, and the method reports true whatever happened.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Pipes;
using System.Security.Principal;
using System.Reflection;

namespace SAC
{
    class MyPipe
    {
        /// <summary>
        /// Pipe name on the local machine ("." in the constructor); the server side must listen
        /// under the same name.
        /// </summary>
        private static string defPipeName = "sacpipe";
        /// <summary>
        /// Greeting the server must send first; any other reply means the message is not written.
        /// </summary>
        private static string defEchoStr = "hello";
        /// <summary>
        /// Static and shared by all calls; each SendPipe call replaces it with a new client.
        /// </summary>
        private static NamedPipeClientStream pipeClient;

        public static bool SendPipe(string msgStr)
        {
            // Impersonation level lets the server act under this client's Windows identity.
            pipeClient = new NamedPipeClientStream(".", defPipeName,
                                        PipeDirection.InOut, PipeOptions.None,
                                        TokenImpersonationLevel.Impersonation);

            // Connect to the pipe or wait until the pipe is available.
            try
            {
                // Throws TimeoutException if no server instance is free within 5000 ms; the catch
                // below logs it.
                pipeClient.Connect(5000);

                StreamString ss = new StreamString(pipeClient);

                if (ss.ReadString() == defEchoStr)
                {
                    ss.WriteString(msgStr);

                }
            }
            catch (Exception e)
            {
                EventLog.Write(string.Format("<Exception> {0} ({1}.{2})", e.Message, MethodInfo.GetCurrentMethod().DeclaringType.FullName, MethodInfo.GetCurrentMethod().Name));
            }
            finally
            {
                pipeClient.Close();
            }

            // The result is true even when connecting or the handshake failed, so it carries no
            // status.
            return true;
        }
    }

    // Defines the data protocol for reading and writing strings on our stream
    public class StreamString
    {
        private Stream ioStream;
        /// <summary>
        /// UnicodeEncoding is UTF-16 little-endian, so each ordinary character takes two bytes.
        /// </summary>
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            int len = 0;

            // Length prefix is high byte first: bytes 0x01 then 0x2C give 1*256 + 44 = 300.
            len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            var inBuffer = new byte[len];
            // The text may arrive in more than one piece.
            int offset = 0, count;
            // A pipe read can return fewer bytes than asked, so reading repeats until len bytes
            // arrive or Read returns 0.
            while (offset < len && (count = ioStream.Read(inBuffer, offset, len - offset)) > 0)
                offset += count;

            return streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Two prefix bytes hold at most 65535, so longer encoded text is cut to its first
            // 65535 bytes.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            // Example: len 300 is written as bytes 1 and 44, matching what ReadString expects.
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            // Counts the full encoded length plus the two prefix bytes; "hello" gives 10 + 2 = 12.
            return outBuffer.Length + 2;
        }
    }
}
