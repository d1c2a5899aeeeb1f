/*
 * Pairs an integer code with a message string, both set by the constructor.
 */
namespace FtpComLib
{
    public class Response
    {
        public Response(int code, string msg)
        {
            Code = code;
            Msg = msg;
        }

        public int Code { get; set; }
        public string Msg { get; set; }
    }
}
