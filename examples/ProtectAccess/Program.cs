// The library on its own: builds a library context from a policy file, and an FPE from the format and
// credentials named on the command line, then protects and accesses each value given after them.
using System;
using Ixderix.SecureData.Enterprise.SqlClr;

namespace ProtectAccess
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: ProtectAccess <policy file> <format> <username> <password> <value>...");
                return 2;
            }
            try
            {
                using (var context = new LibraryContext.Builder().SetPolicyFilePath(args[0]).Build())
                using (var fpe = context.GetFPEBuilder(args[1]).SetUsernamePassword(args[2], args[3]).Build())
                {
                    for (int i = 4; i < args.Length; i++)
                    {
                        string ciphertext = fpe.Protect(args[i]);
                        Console.WriteLine("{0} -> protected {1} -> accessed {2}", args[i], ciphertext, fpe.Access(ciphertext));
                    }
                }
            }
            catch (VeException e)
            {
                Console.Error.WriteLine(e.DetailedMessage);
                return 1;
            }
            return 0;
        }
    }
}
