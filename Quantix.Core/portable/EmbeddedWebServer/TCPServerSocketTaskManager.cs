using com.ixberel.portable.application.framework;
using com.ixberel.portable.http;
using com.ixberel.portable.sockets;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace com.ixberel.portable.EmbeddedWebServer
{
	/// <summary>
	/// Manages connections to TCP Sockets.
	/// </summary>
	public class TcpServerSocketTaskManager : WebProcessorBase, ITcpServerSocketTaskManager, IDisposable
	{
		/// <summary>
		/// 300000 ms, the longest one Accept call waits before the loop checks cancellation again.
		/// </summary>
		private const int SERVER_SOCKET_ACCEPT_TIMEOUT_MILLIS = 5 * 60 * 1000; // 5 minutes

		#region Fields
		/// <summary>
		/// Cancellation Token for this Server.
		/// </summary>
		protected CancellationTokenSource cancellationTokenSource;

		/// <summary>
		/// Number of connections.
		/// </summary>
		protected volatile int connections;

		/// <summary>
		/// Crypto manager for getting sha1 for example.
		/// </summary>
		protected ICryptoManager cryptoManager;

		/// <summary>
		/// TCP Listening port.
		/// </summary>
		protected ushort listeningPort;

		/// <summary>
		/// Plugin manager member.
		/// </summary>
		protected IPluginManager pluginManager;

		/// <summary>
		/// Determines whether or not to run the server.
		/// </summary>
		protected volatile bool run;

		/// <summary>
		/// TCP socket manager.
		/// </summary>
		protected ITcpSocketManager tcpSocketManager;

		/// <summary>
		/// Private web socket connection manager.
		/// </summary>
		protected IWebSocketManagerPrivate webSocketManagerPrivate;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        public TcpServerSocketTaskManager(IPluginManager pluginManager
			, ITcpSocketManager tcpSocketManager
			, ICryptoManager cryptoManager
		    , IWebSocketManagerPrivate webSocketManagerPrivate)
        {
            this.pluginManager = pluginManager;
            this.tcpSocketManager = tcpSocketManager;
            this.cryptoManager = cryptoManager;
            this.webSocketManagerPrivate = webSocketManagerPrivate;
            this.listeningPort = 0;
			this.connections = 0;
		}
		#endregion

		#region IDisposable Members
		public void Dispose()
		{
			this.cancellationTokenSource?.Dispose();
		}
		#endregion

		#region ITCPServerSocketTaskManager Member
		/// <summary>
		/// Gets the connections to this server.
		/// </summary>
		public int Connections
		{
			get
			{
				return this.connections;
			}
		}

		/// <summary>
		/// Gets or sets the TCP listening port.
		/// </summary>
		public UInt16 ListeningPort
		{
			get
			{
				return this.listeningPort;
			}
			set
			{
				this.listeningPort = value;
			}
		}

		/// <summary>
		/// Gets or sets whether this web server is running or not.
		/// </summary>
		public bool Run
		{
			get
			{
				return this.run;
			}
			set
			{
				// Only the change from stopped to running starts a server; setting true again
				// while running does nothing.
				if (!this.run && value)
				{
					this.connections = 0;
					if (this.listeningPort == 0)
					{
						// Throws before any task starts, so the port has to be set before Run.
						throw new InvalidOperationException("Port is not set.");
					}
					// The old source is replaced without being disposed; Dispose only reaches the
					// latest one.
					cancellationTokenSource = new CancellationTokenSource();

                    Task.Factory.StartNew(
						() =>
						{
                            Logger.Instance.LogMessage("TCPServerSocketTaskManager: Getting new server socket.");
							
							// Bind to the socket. 
							ITcpServerSocket serverSocket = this.tcpSocketManager.GetNewServerSocket(this.ListeningPort);
							if (serverSocket != null && serverSocket.Bind() == true)
							{
								// Stopping closes the listener, which ends a blocked accept and frees the port.
								cancellationTokenSource.Token.Register(serverSocket.Close);
								while (!cancellationTokenSource.IsCancellationRequested)
								{
									// run becomes true only after a successful bind, so a failed
									// bind leaves Run false.
									this.run = true;

									// Accept a connection on a separate long running task and wait for it.
									var acceptTask = Task<ITcpClientSocket>.Factory.StartNew(() =>
									{
										return serverSocket.Accept(SERVER_SOCKET_ACCEPT_TIMEOUT_MILLIS, this.cancellationTokenSource.Token);
									}, TaskCreationOptions.LongRunning);
									// Accepts happen one at a time; the next one starts only after
									// this one has returned.
									acceptTask.Wait();

									acceptTask.ContinueWith(antecedent =>
									{
										try
										{
											// After Wait, the antecedent has completed; a faulted
											// accept throws from Result here and is logged below.
											// A closed listener accepts no connection.
											if (!antecedent.IsCompleted || antecedent.Result == null)
											{
												return;
											}

											// Start another task to run the request a HTTP request superviser.
											Task.Factory.StartNew(() =>
											{
												try
												{
													// The using disposes the socket when the connection
													// ends.
													using (ITcpClientSocket tcpClientSocket = antecedent.Result)
													{
														connections++;
                                                        Logger.Instance.LogMessage($"TCPServerSocketTaskManager: New connection - count: {connections}");
														// The recycled plugin list is taken for this
														// connection and handed back afterwards.
														IList<IPlugin> plugins = pluginManager.RunningPluginsRecycler;
														ProcessTcpConnectionRequest tcpClient = new ProcessTcpConnectionRequest(plugins,
															tcpClientSocket, cancellationTokenSource.Token, cryptoManager, webSocketManagerPrivate);
														try
														{
															tcpClient.Process();
														}
														catch(Exception e)
														{
															Logger.Instance.LogException(e);
														}
														this.pluginManager.RunningPluginsRecycler = plugins;
														this.connections--;
														Logger.Instance.LogMessage($"TCPServerSocketTaskManager: Closing connection - count: {connections}");
													}
												}
												catch(Exception e)
												{
													Logger.Instance.LogException(e);
												}
											}, TaskCreationOptions.LongRunning);
										}
										catch(Exception e)
										{
											Logger.Instance.LogException(e);
										}
									});
								}
							    serverSocket.Close();
							}
						}, this.cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
								
				}
				else if (this.run && !value)
				{
					// Cancel stops the accept loop at its next check and ends open connection
					// loops, which then close their sockets.
					this.run = false;
					this.cancellationTokenSource.Cancel();
				}
			}
		}
        #endregion
    }
}
