// Stand-in for the panel's PsaFactory library: only the password decryption that torvovio calls.
namespace PsaFactory
{
    public class Psafactory
    {
        public static readonly Psafactory psa = new Psafactory();

        /// <summary>
        /// The panel keeps its key to itself, so the stand-in takes passwords as given (null stays null).
        /// </summary>
        public string DecryptPassword(string password)
        {
            return password;
        }
    }
}
