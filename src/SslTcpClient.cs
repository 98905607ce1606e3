/*
 * Opens a TCP connection to a server and wraps it in an SslStream authenticated as a client, which
 * Channel uses as the server side of a tunnel. The server certificate is accepted only when
 * validation reports no policy errors.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;


public class SslTcpClient {
    private static Hashtable certificateErrors = new Hashtable();
    private TcpClient client;
    private SslStream sslStream;


    // The following method is invoked by the RemoteCertificateValidationDelegate.
    public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
        if (sslPolicyErrors == SslPolicyErrors.None) {
            return true;
        }

        Console.WriteLine("Certificate error: {0}", sslPolicyErrors);

        // Do not allow this client to communicate with unauthenticated servers.
        return false;
    }

    public SslTcpClient(string machineName, int portNumber) {

        client = new TcpClient(machineName,portNumber);
        Console.WriteLine("SSL client connected (" + machineName+","+portNumber+")");

        // Passing false means closing the SslStream also closes the underlying network stream.
        sslStream = new SslStream(client.GetStream(),false, new RemoteCertificateValidationCallback(ValidateServerCertificate),null);
        try {
            // The host name given to the constructor is also the name the server certificate must
            // match.
            sslStream.AuthenticateAsClient(machineName);
        }
        catch (AuthenticationException e) {
            Console.WriteLine("Exception: {0}", e.Message);
            if (e.InnerException != null) {
                    Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
            }
            Console.WriteLine ("Authentication failed - closing the connection.");
            client.Close();
        }
        catch (IOException) {
            // The server dropped the connection during the handshake.
            client.Close();
            // An IO failure during the handshake reaches the caller after the socket is closed,
            // and Channel then ends its pending accept.
            throw;
        }
    }

    public SslStream getStream(){
        return sslStream;
    }

    public void Close(){
        client.Close();
    }

}
