using System;
using System.Net.Sockets;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Security.Authentication;

/// <summary>
/// Relays one accepted local connection to one TLS server; result is the pending accept whose
/// AsyncState is the listener.
/// </summary>
class Channel
{
    private IAsyncResult result;
    private TcpClient client;
    private NetworkStream clientStream;
    private SslTcpClient sslClient;
    private SslStream sslStream;

    /// <summary>
    /// This thread copies server-to-client, while a second thread copies client-to-server.
    /// </summary>
    public void run(string host, int port)
    {
        // start a new ssl connection
        try
        {
            sslClient = new SslTcpClient(host,port);
        }
        catch
        {
            // No server or no handshake: end the pending accept and close that connection too.
            ((TcpListener)result.AsyncState).EndAcceptTcpClient(result).Close();
            throw;
        }
        sslStream = sslClient.getStream();

        // Accept the async connection (from a software.)
        TcpListener listener = (TcpListener)result.AsyncState;
        client = listener.EndAcceptTcpClient(result);

        Console.WriteLine("Client software connection accepted.");

        // A socket is connected when we are here
        clientStream = client.GetStream();

        // create a background thread which receives from client
        // and sends to the server.
        Thread t = new Thread (receiverThreadCallback);
        t.IsBackground = true;

        // Both loops close every stream when they end, so whichever side stops first breaks the
        // other thread's blocking Read too.
        t.Start ();

        try
        {
            // loop while connection is active, forwarding all data
            while (true)
            {
                Byte[] bytes = new Byte[2*1024];
                int i = sslStream.Read(bytes, 0, bytes.Length);

                // A zero-byte read means the server closed its side.
                if ( i == 0 )
                {
                    Console.WriteLine ("SSL server disconnected (" + host + "," + port+")");
                    break;
                }
                
                clientStream.Write(bytes,0,i);
                // ASCII logging turns any byte above 127 into '?'; only the log is affected, since
                // the raw bytes are already written.
                Console.WriteLine("-> "+ System.Text.Encoding.ASCII.GetString(bytes,0,i));
            }

        }
        catch
        {
            // just finish if exception
        }
        finally
        {
            Console.WriteLine("Closing client software stream...");
            clientStream.Close();
            try
            {
                // Kept in its own try because the other thread may already have closed the socket,
                // and then Shutdown throws.
                client.Client.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                // just ignore client shutdown if doesnt work..
            }

            client.Close();

            sslStream.Close();
            sslClient.Close();
            }

    }
    public Channel(IAsyncResult result) {
        this.result = result;
    }

    private void receiverThreadCallback()
    {
        try
        {
            // loop while connection is active, forwarding all data
            while (true)
            {
                Byte[] bytes = new Byte[2*1024];
                int i = clientStream.Read(bytes, 0, bytes.Length);

                if ( i == 0 )
                {
                    Console.WriteLine ("Client software disconnected.");
                    break;
                }
                
                Console.WriteLine("<- "+ System.Text.Encoding.ASCII.GetString(bytes,0,i));
                sslStream.Write(bytes,0,i);

            }
        }
        catch (Exception e)
        {
            Console.WriteLine (e.Message);
        }
        finally
        {
            // close client and ssl on error
            clientStream.Close();
            client.Close();
            sslStream.Close();
            sslClient.Close();
            Console.WriteLine ("Closing channel, client side");
        }
    }
}
