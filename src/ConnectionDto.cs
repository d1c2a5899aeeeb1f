/*
 * Holds a host name and port number, both set by the constructor and writable afterwards.
 */
namespace FtpComLib
{
    public class ConnectionDto
    {
        public ConnectionDto(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; set; }
        public int Port { get; set; }
    }
}
