/*
 * Contract for saving, restoring and clearing WebView cookies across app sessions, keyed by a
 * domain string.
 */
using System.Threading.Tasks;

namespace MatrixOnGo.Services
{
    public interface IPersistentCookieService
    {
        Task StoreAllCookiesAsync(string domain);
        Task RestoreAllCookiesAsync(string domain);
        Task ClearAllPersistentCookiesAsync();
    }
}
