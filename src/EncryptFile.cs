namespace EnterpriseInstaller
{
    /// <summary>
    /// Holds the encrypted password of the database login E3User. The encrypted text and its
    /// decoding are not part of these sources: the password stays empty, so logins as E3User are
    /// refused and integrated security is used.
    /// </summary>
    internal static class EncryptFile
    {
        public static readonly string EncryptedDbPassword = string.Empty;

        /// <summary>
        /// Returns the decrypted text; empty, as the decoding is not part of these sources
        /// </summary>
        public static string GetDecryptedText(string encryptedText)
        {
            return string.Empty;
        }
    }
}
