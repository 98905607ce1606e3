/*
 * Forwards connections accepted on a loopback source port to an SSL server at the given host and
 * destination port. A dedicated thread posts one asynchronous accept at a time and waits on an
 * AutoResetEvent. The accept callback signals it as soon as a Channel is created, so the next
 * accept is posted while the callback keeps running the channel for that connection's lifetime.
 * Stop sets the closing flag, stops the listener and aborts the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.Security;

class Tunnel
{
    private int dstPort;
    public int srcPort;
    private string host;
    private bool closing = false;
    private TcpListener listener;
    private Thread listenerThread;

    /// <summary>
    /// Starts unsignalled; each Set releases one WaitOne, pairing one posted accept with one wait.
    /// </summary>
    private AutoResetEvent connectionWaitHandle = new AutoResetEvent(false);

    public Tunnel(string host, int dstPort, int srcPort)
    {
        this.dstPort = dstPort;
        this.host = host;
        this.srcPort = srcPort;

        this.listener = new TcpListener (System.Net.IPAddress.Loopback, srcPort);
        this.listener.Start ();

        Console.WriteLine ("New tunnel: srcPort "+srcPort+", host "+host+", dstPort "+dstPort);

        this.listenerThread = new Thread (listenerThreadCallback);
        this.listenerThread.Start ();
    }

    public void Stop()
    {
        Console.WriteLine ("Closing tunnel: srcPort "+srcPort+", host "+host+", dstPort "+dstPort);
        closing = true;
        listener.Stop ();
        listenerThread.Abort ();
    }

    private void listenerThreadCallback ()
    {
        while (true)
        {
            try
            {
                listener.BeginAcceptTcpClient (new AsyncCallback (HandleAsyncConnection), listener);
                connectionWaitHandle.WaitOne();


            } 
            catch (ObjectDisposedException) {
                Console.WriteLine ("Listening cancelled, exception caught.");
                break;
            }

        }
    }

    private void HandleAsyncConnection (IAsyncResult result)
    {
        // A callback that fires because Stop closed the listener returns here without ending the
        // accept or signalling the event.
        if (closing) {
            return;
        }

        try
        {

            Channel c = new Channel(result);
            // Signalled before run, so a failed or long-running channel does not hold up accepting
            // further connections.
            connectionWaitHandle.Set ();

            try
            {
                Console.WriteLine("Handling async connection, starting a new channel...");
                c.run(host,dstPort);

            } catch (Exception e) {
                Console.WriteLine("Error from channel: " + e.Message + e.StackTrace);
            }
            Console.WriteLine ("Async connection handled.");


        } catch (Exception) {
            Console.WriteLine ("Listen canceled, exception caught.");

        }
    }

}
