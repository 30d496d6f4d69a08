/*
 * Declares contracts for the embedded server's parts: the TCP listener manager with its port,
 * connection count and run switch; per-connection processing; parsing a request into an
 * ISimpleWebRequest; the status line, headers and content of a response; the server's port, run
 * switch and managers; and adding or removing WebSocket connections.
 */
using System.Collections.Generic;
using System.Threading;
using com.ixberel.portable.application.framework;

namespace com.ixberel.portable.EmbeddedWebServer
{
    public interface ITcpServerSocketTaskManager
    {
        ushort ListeningPort { get; set; }
        int Connections { get; }
        bool Run { get; set; }
    }

    public interface IProcessTcpConnectionRequest
    {
        void Process();
    }

    public interface IWebRequestParser
    {
        void ParseRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken);
    }

    public interface IWebResponse
    {
        string HttpVersionString { get; set; }

        string ResponseTitle { get; set; }

        int ResponseCode { get; set; }

        List<string> HeaderStrings { get; set; }

        string ContentLength { get; set; }

        string ContentType { get; set; }

        string ConnectionResponse { get; set; }

        string Content { get; set; }

        int GetContentLength();
    }

    public interface IWebServer
    {
        ushort TcpListeningPort { get; set; }

        bool Run { get; set; }

        IPluginManager PluginManager { get; }

        IApplicationManager ApplicationManager { get; }
    }

    public interface IWebSocketManagerPrivate
    {
        WebSocket AddNewConnection(ISimpleWebRequest webRequest);

        bool RemoveWebSocket(IWebSocket webSocket);
    }
}
