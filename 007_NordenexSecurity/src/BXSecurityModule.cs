/*
 * Declares numbered attack categories and a contract for reading bytes into a caller's buffer at
 * an offset, then cleaning up.
 */
namespace Nordenex.Security
{
    internal enum BXSecurityAttackType
    {
        Unknown = 0,
        EventValidation = 1,
        ViewState = 2,
        Xss = 3,
        Sql = 4,
        Csrf = 5
    }

    internal interface IBXRequestProcessor
    {
        int Read(byte[] buffet, int offset, int count);
        void Cleanup();
    }
}
