/*
 * Runs a control loop on loopback port 5555 that manages SSL tunnels. Each control connection is
 * read until its text ends with "END" or the peer closes, then split into newline-separated
 * commands. "a:srcPort:host:dstPort" creates a Tunnel and keeps it in the list, "d:srcPort" stops
 * and removes the first tunnel with that source port, and "QUIT" ends the loop. After the loop
 * ends, Main stops every remaining tunnel, and Main does nothing if another process from the same
 * executable is already running.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;

class MainClass
{
    private List<Tunnel> tunnels = new List<Tunnel>();

    private void Start()
    {
        byte[] bytes;

        TcpListener listener = new TcpListener (IPAddress.Loopback, 5555 );

        // If the port cannot be bound, Start returns at once and Main then stops an empty tunnel
        // list.
        try {
            listener.Start ();
        } catch {
            // probably a new instance is already running; die...
            return;
        }


        while (true)
        {

            TcpClient client = listener.AcceptTcpClient();
            bytes = new Byte[1024];

            int count = 0;
            int total = 0;
            String data = "";

            try
            {
                do
                {
                    // Reads into the unfilled rest of the 1024-byte buffer, so a message may
                    // arrive in several pieces; once the buffer is full the requested count is
                    // zero and the loop stops.
                    count = client.GetStream()
                             .Read(bytes, total,
                             1024 - total);
                    total+=count;
                    if ( count > 0 )
                    {
                        // The whole buffer so far is decoded each time, so the "END" check also
                        // sees text that was split across reads.
                        data = Encoding.ASCII.GetString(bytes,0,total);

                    }
                }
                while (!data.EndsWith("END") && count != 0);

            }
            catch (Exception e)
            {
                Console.WriteLine (e.Message);
            }

            client.GetStream ().Close ();
            client.Close ();

            // A malformed command, such as a non-numeric port or missing fields, throws here; the
            // message is printed and the remaining commands of that batch are skipped.
            try
            {
                string[] commands = data.Split('\n');
                int exit = 0;
                // Each line loses its last character before parsing, so lines are expected to end
                // in one extra character such as the carriage return of "\r\n"; for example
                // "d:8000\r" becomes "d:8000", while a final "END" line becomes "EN" and matches
                // no command.
                foreach ( string command in commands ) 
                    if ( command.Length > 0 )
                        if ( parseCommand(command.Substring(0,command.Length-1)) ==1 )
                            exit = 1;

                // return if maincommand said die
                if ( exit == 1 ) break;

                listener.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine (e.Message);
            }
        }
    }

    public void stopTunnels()
    {
        foreach (Tunnel tunnel in tunnels)
            tunnel.Stop ();
    }

    public static void Main ()
    {
        if (!isAlreadyRunning ()) {
            MainClass mc = new MainClass ();
            mc.Start ();
            mc.stopTunnels ();
        }
    }

    // stupid hack to see if another instance of the process is running..
    private static Boolean isAlreadyRunning() 
    {
        Process current = Process.GetCurrentProcess ();  
        foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            // casesensitive check...  
            if( process.Id != current.Id && process.MainModule.FileName == current.MainModule.FileName )  
                return true;

        return false;
    }

    private int parseCommand(String command)
    {
        if ( command.Equals("QUIT"))
            return 1;

        string[] parts = command.Split (':');


        if (parts [0].Equals ("a")) {
            // add tunnel
            string source_port = parts [1];
            string host = parts [2];
            string port = parts [3];

            int src = System.Convert.ToInt32 (source_port);
            int dst = System.Convert.ToInt32 (port);
            Tunnel tunnel = new Tunnel (host, dst, src);
            tunnels.Add (tunnel);


        }
        if (parts [0].Equals ("d")) {
            // delete the tunnel listening srcport
            int src = System.Convert.ToInt32 (parts [1]);
            foreach (Tunnel tunnel in tunnels)
            {
                if ( tunnel.srcPort == src )
                {
                    tunnel.Stop();
                    // Breaking right after Remove keeps the foreach from continuing over a list
                    // that has just changed.
                    tunnels.Remove(tunnel);
                    break;
                }
            }
        }
        return 0;
    }
}
