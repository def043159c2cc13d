/*
 * Plain data holder of three settable strings: code, msg and clientHello.
 */
namespace galriRio
{
    public class ClientHelloModel
    {
        public string code { get; set; }

        public string msg { get; set; }

        public string clientHello { get; set; }
    }
}
