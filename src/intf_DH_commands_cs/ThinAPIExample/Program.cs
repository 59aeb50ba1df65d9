// Agrees a key with a server, then encrypts a command line and a logon for it.
// Run: mono ThinAPIExample.exe <serverURL> <command line> <username> <password>
using System;
using Sellalor.ThinAPI;

namespace ThinAPIExample
{
    class Program
    {
        static int Main(string[] args)
        {
            DHCypher cypher = new DHCypher();
            cypher.Init(args[0]);
            Console.WriteLine("key: " + cypher.getRemoteKey());
            Console.WriteLine("pin: " + cypher.getRemotePin());
            // An empty key means Init got no answer, so the program exits with 1 before encrypting
            // anything.
            if (cypher.getRemoteKey() == "")
            {
                Console.WriteLine("No key: no server answered at " + args[0]);
                return 1;
            }
            Console.WriteLine("EncodeStr: " + cypher.EncodeStr(args[1]));
            // The list entry is found by this client's public key, and both constructors reuse it
            // with the server's key from Init.
            DHCypher.CryptListItem LItem = DHCypher.getCryptListItem(cypher.PublicKey);
            DHCypher cmd = new DHCypher(LItem, cypher.getRemoteKey(), args[1]);
            Console.WriteLine("command line: Rc " + cmd.Rc + ", EncStr " + cmd.EncStr);
            DHCypher logon = new DHCypher(LItem, cypher.getRemoteKey(), args[2], args[3]);
            Console.WriteLine("logon: Rc " + logon.Rc + ", EncStr " + logon.EncStr);
            return 0;
        }
    }
}
