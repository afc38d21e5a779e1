/*
 * Accepts TCP connections and collects each client's text until it contains a closing brace. It
 * then treats that text as a JSON envelope holding a salt, an IV and AES ciphertext.
 * StartListening binds to a configured or discovered IPv4 address and runs the accept loop, and
 * AcceptCallback starts reading. ReadCallback gathers chunks in a per-connection StateObject,
 * ProcessOpcMessage decrypts the envelope with a password-derived key and passes the value to the
 * action registered for its id, and Send echoes the received text back before the socket is
 * closed. The static allDone event ties the accept loop to AcceptCallback, so only one accept is
 * pending at a time.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace de.telratra.fe2.opc
{
    public class AsyncSocket
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Per-connection read state passed through BeginReceive: the socket, a 1024-byte receive
        /// buffer reused for every chunk, and the text decoded so far.
        /// </summary>
        public class StateObject
        {
            public Socket workSocket = null;
            public const int BufferSize = 1024;
            public byte[] buffer = new byte[BufferSize];
            public StringBuilder sb = new StringBuilder();
        }

        /// <summary>
        /// One instance serves all connections; its action table and password are shared by
        /// callbacks that run asynchronously, apart from the thread blocked in StartListening.
        /// </summary>
        public class AsynchronousSocketListener
        {
            /// <summary>
            /// Static, so every listener instance shares it; the accept loop resets it and waits on
            /// it, and AcceptCallback sets it as soon as a connection arrives.
            /// </summary>
            public static ManualResetEvent allDone = new ManualResetEvent(false);
            private readonly EventLog eventLog;
            /// <summary>
            /// Maps the id carried in a decrypted message to the action that receives its converted
            /// value.
            /// </summary>
            private Dictionary<String, Action<Object>> opcIdentifierActions;
            /// <summary>
            /// Checked by the accept loop only between accepts, so a stop request takes effect once
            /// the pending accept completes.
            /// </summary>
            private bool _stopped = false;
            /// <summary>
            /// Passphrase from which Decrypt derives the AES key for every message.
            /// </summary>
            private string password;
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();


            public AsynchronousSocketListener(EventLog eventLog, Dictionary<String, Action<Object>> opcIdentifierActions, string password)
            {
                this.eventLog = eventLog;
                this.opcIdentifierActions = opcIdentifierActions;
                _stopped = false;
                this.password = password;
            }

            public void SetStopped()
            {
                _stopped = true;
            }

            /// <summary>
            /// Blocks the calling thread until stopped or until binding, listening or accepting
            /// throws; errors are logged and written to the event log rather than rethrown.
            /// </summary>
            public void StartListening()
            {
                _log.Info("Start Listening");

                string rawIP = ConfigurationManager.AppSettings["overrideIP"];
                string rawPort = ConfigurationManager.AppSettings["serverSocketPort"];

                IPAddress ipAddress = null;
                int port;

                // With no override, the first IPv4 address of the host name is used; IPv6 entries
                // are skipped, and a host with only IPv6 addresses leaves ipAddress null.
                if (String.IsNullOrWhiteSpace(rawIP))
                {
                    IPAddress[] ipHostInfo = Dns.GetHostAddresses(Dns.GetHostName());
                    foreach (var ip in ipHostInfo)
                    {
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipAddress = ip;
                            break;
                        }
                    }
                }
                else
                {
                    _log.Debug("IP override value from config: " + rawIP);
                    // An override that cannot be parsed aborts startup instead of falling back to
                    // address discovery.
                    if (!IPAddress.TryParse(rawIP, out ipAddress))
                    {
                        _log.Error("Overridden IP cannot be parsed");
                        return;
                    }
                }

                if (ipAddress == null){
                    _log.Error("No IPv4 Address found for server socket. Cannot continue");
                    return;
                } else
                {
                    _log.Info("Using IP Address for Server Socket: " + ipAddress);
                }

                // The port defaults to 11000, and a configured value is parsed only if its text
                // differs from that. TryParse sets port to 0 on failure, so it is reset here; for
                // example, "11a0" ends up as 11000.
                port = 11000;
                if (!String.IsNullOrWhiteSpace(rawPort) && rawPort != port.ToString())
                {
                    if (int.TryParse(rawPort, out port))
                    {
                        _log.Info("Using overriden port: " + port);
                    } else
                    {
                        port = 11000;
                        _log.Error("Port could not be parsed, falling back to default: " + port);
                    }
                }

                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, port);

                Socket listener = new Socket(ipAddress.AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    listener.Bind(localEndPoint);
                    // Up to 100 pending connections can queue before they are accepted.
                    listener.Listen(100);

                    while (!_stopped)
                    {
                        // Reset happens before BeginAccept, so a Set from this accept, even one
                        // completing synchronously, is not lost, and the wait returns only after
                        // this accept has fired.
                        allDone.Reset();
                        _log.Debug("Socket waiting for connection");
                        listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                        allDone.WaitOne();
                    }

                    _log.Warn("All sockets stopped");
                }
                catch (Exception e)
                {
                    _log.Error(e, "Socket error: " + e.Message);
                    eventLog.WriteEntry("Socket error: " + e.Message, EventLogEntryType.Error);
                }
            }

            /// <summary>
            /// Signals the accept loop first, so the next BeginAccept is issued while this
            /// connection starts its first 1024-byte receive.
            /// </summary>
            public void AcceptCallback(IAsyncResult ar)
            {
                allDone.Set();

                Socket listener = (Socket)ar.AsyncState;
                Socket handler = listener.EndAccept(ar);

                StateObject state = new StateObject();
                state.workSocket = handler;
                handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                    new AsyncCallback(ReadCallback), state);
            }

            /// <summary>
            /// Appends each chunk and decides from the content whether the message is complete; a
            /// zero-byte read means the peer closed, and a SocketException closes the handler.
            /// </summary>
            public void ReadCallback(IAsyncResult ar)
            {
                String content = String.Empty;

                StateObject state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;

                int bytesRead;
                try
                {
                    bytesRead = handler.EndReceive(ar);
                }
                catch (SocketException e)
                {
                    _log.Error(e, "Socket error: " + e.Message);
                    handler.Close();
                    return;
                }

                if (bytesRead > 0)
                {
                    state.sb.Append(Encoding.UTF8.GetString(
                        state.buffer, 0, bytesRead));

                    content = state.sb.ToString();
                    // Completion is judged only by whether any '}' appears in the text gathered so
                    // far. A first chunk '{"salt":"ab' triggers another receive, and a later chunk
                    // that adds the closing brace hands the whole string on.
                    if (content.IndexOf("}") > -1)
                    {
                        Console.WriteLine("Read {0} bytes from socket. \n Data : {1}",
                            content.Length, content);
                        eventLog.WriteEntry("Data received on socket");
                        _log.Debug("Data received on socket: " + content);

                        // Processing failures are logged inside ProcessOpcMessage, so the reply
                        // below is sent whether or not the message was valid.
                        ProcessOpcMessage(content);

                        // Echoes the full received text; SendCallback closes the socket, so each
                        // connection carries one message.
                        Send(handler, content);
                    }
                    else
                    {
                        handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                        new AsyncCallback(ReadCallback), state);
                    }
                }
                else
                {
                    handler.Close();
                }
            }

            /// <summary>
            /// Any failure ends in the catch block and is only logged: bad JSON, bad base64, a
            /// wrong password, an unknown type or a number that does not parse.
            /// </summary>
            private void ProcessOpcMessage(string content)
            {
                try
                {
                    OpcEncryptedData opcEncryptedData = JsonConvert.DeserializeObject<OpcEncryptedData>(content);


                    OpcData opcData = Decrypt(opcEncryptedData, this.password);



                    Action<Object> action;
                    // An unknown id leaves action null and falls through to the error branch; a
                    // null id makes TryGetValue throw, and the outer catch logs it.
                    opcIdentifierActions.TryGetValue(opcData.id, out action);
                    if (action != null)
                    {
                        // Integer and Long both pass a boxed Int32 to the action, and String
                        // passes the raw text; for example, type "Integer" with value "42" calls
                        // action(42).
                        switch (opcData.type)
                        {
                            case "Integer":
                                action(Int32.Parse(opcData.value));
                                break;
                            case "String":
                                action(opcData.value);
                                break;
                            case "Long":
                                action(Int32.Parse(opcData.value));
                                break;
                            default:
                                throw new ArgumentException("Data Type is unknown: " + opcData.type);
                        }
                        _log.Info("Success: OPC call '" + opcData.id + "' with value '" + opcData.value + "'");
                        eventLog.WriteEntry("Success: OPC call '" + opcData.id + "' with value '" + opcData.value + "'");
                    }
                    else
                    {
                        eventLog.WriteEntry("No Action defined for OPC message '" + opcData.id + "'", EventLogEntryType.Error);
                        _log.Error("No Action defined for OPC message '" + opcData.id + "'");
                    }
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry("Received invalid OPC data: " + content + ", Error: " + e.Message, EventLogEntryType.Error);
                    _log.Error(e, "Received invalid OPC data: " + content + ", Error: " + e.Message);
                }
            }

            /// <summary>
            /// The key comes from PBKDF2 (Rfc2898DeriveBytes, 5000 iterations) over the password
            /// and the message's own salt, so both sides must use the same password and iteration
            /// count; the salt and IV travel with each message.
            /// </summary>
            private OpcData Decrypt(OpcEncryptedData opcEncryptedData, string password)
            {
                _log.Debug("Try to decrypt AES...");
                byte[] saltBytes = Convert.FromBase64String(opcEncryptedData.salt);
                byte[] fullCipher = Convert.FromBase64String(opcEncryptedData.encryptedMessage);
                byte[] ivBytes = Convert.FromBase64String(opcEncryptedData.iv);

                _log.Debug(String.Format("Salt as Bytes: {0}", BitConverter.ToString(saltBytes)));
                _log.Debug(String.Format("Payload as Bytes: {0}", BitConverter.ToString(fullCipher)));
                _log.Debug(String.Format("IV as Bytes: {0}", BitConverter.ToString(ivBytes)));

                using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
                {
                    _log.Debug("Loaded AesCryptoServiceProvider!");

                    var key = new Rfc2898DeriveBytes(password, saltBytes, 5000);


                    // KeySize is in bits; for the provider's default of 256, shifting right by 3
                    // asks for 32 key bytes.
                    aes.Key = key.GetBytes(aes.KeySize >> 3);
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using (var msDecrypt = new MemoryStream(fullCipher))
                    {
                        _log.Debug("Got MemoryStream!");
                        using (var decryptor = aes.CreateDecryptor(aes.Key, ivBytes))
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // A wrong key or damaged ciphertext normally surfaces here as a
                            // CryptographicException on the padding, which ProcessOpcMessage
                            // catches.
                            string plain = srDecrypt.ReadToEnd();
                            _log.Info("Result: " + plain);
                            return JsonConvert.DeserializeObject<OpcData>(plain);
                        }
                    }
                }
            }

            /// <summary>
            /// Encodes as UTF-8 to match the decoding in ReadCallback.
            /// </summary>
            private void Send(Socket handler, String data)
            {
                byte[] byteData = Encoding.UTF8.GetBytes(data);

                handler.BeginSend(byteData, 0, byteData.Length, 0,
                    new AsyncCallback(SendCallback), handler);
            }

            /// <summary>
            /// Runs once the reply is sent; shutting down both directions and closing ends the
            /// connection, and on error the socket is still closed.
            /// </summary>
            private void SendCallback(IAsyncResult ar)
            {
                try
                {
                    Socket handler = (Socket)ar.AsyncState;

                    int bytesSent = handler.EndSend(ar);
                    Console.WriteLine("Sent {0} bytes to client.", bytesSent);

                    handler.Shutdown(SocketShutdown.Both);
                    handler.Close();

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    ((Socket)ar.AsyncState).Close();
                }
            }
        }
    }
}
