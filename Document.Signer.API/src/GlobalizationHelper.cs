/*
 * Sets the calling thread's formatting and UI culture to one named culture; other threads are
 * unaffected, and unknown names throw.
 */
using System.Threading;
using System.Globalization;

namespace Document.Signer.API
{
    public class GlobalizationHelper
    {
        public static void SetCulture(string culture)
        {
            System.Globalization.CultureInfo ci;
            ci = new System.Globalization.CultureInfo(culture);
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }
    }
}
