/*
 * A single credential kind, Email, numbered 1; default value 0 names none.
 */
namespace TuyaSmart
{
    public enum TuyaCredentialType
    {
        Email = 1,
    }
}
