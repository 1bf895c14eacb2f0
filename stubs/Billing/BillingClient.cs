// Stand-in for the client of the billing and sign-in service (Discord link, VIP and Bravouane payments, cloud saves): the service cannot be reached here, so it answers unpaid and not linked.
using System.Collections.Generic;

namespace Billing
{
    /// <summary>
    /// This install's session with the account service. Nobody is ever signed in here and no
    /// payment ever goes through; only a test may mark a product as paid.
    /// </summary>
    public static class BillingClient
    {
        /// <summary>What the client says when asked to reach the service.</summary>
        public const string Unreachable = "The account service cannot be reached right now.";

        static readonly Dictionary<string, int> paid = new Dictionary<string, int>();

        /// <summary>True once this install is linked to an account (never here).</summary>
        public static bool Linked => false;

        /// <summary>The linked account's display name; null while not linked.</summary>
        public static string UserName => null;

        /// <summary>True when the product has been paid for. A consumable stays paid until
        /// Consume takes it.</summary>
        public static bool Paid(string product) => product != null && paid.ContainsKey(product);

        /// <summary>Marks a product as paid, as the service would after a payment: tests only.</summary>
        internal static void SetPaid(string product, bool on)
        {
            if (on) paid[product] = 1; else paid.Remove(product);
        }

        /// <summary>Hands a paid consumable over once: true the first time, then it is spent.</summary>
        public static bool Consume(string product) => product != null && paid.Remove(product);

        /// <summary>Starts the account link. Returns the address to open, or null with the reason.</summary>
        public static string SignIn(string device, out string error)
        {
            error = Unreachable;
            return null;
        }

        /// <summary>Starts a payment for a product. Returns the checkout address to open, or null
        /// with the reason.</summary>
        public static string Checkout(string device, string product, int amount, out string error)
        {
            error = Unreachable;
            return null;
        }

        /// <summary>True when the linked account holds a cloud save.</summary>
        public static bool HasSave => false;

        /// <summary>The linked account's cloud save, or null.</summary>
        public static string LoadSave(out string error)
        {
            error = Unreachable;
            return null;
        }

        /// <summary>Stores a save on the linked account; false with the reason when it cannot.</summary>
        public static bool Save(string data, out string error)
        {
            error = Unreachable;
            return false;
        }

        /// <summary>Checks an admin gift code with the service; false when it is refused.</summary>
        public static bool Redeem(string device, string code, int amount, out string error)
        {
            error = Unreachable;
            return false;
        }

        /// <summary>The titles the service gives the game servers, by port.</summary>
        public static IDictionary<int, string> ServerNames() => new Dictionary<int, string>();
    }
}
