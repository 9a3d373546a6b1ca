namespace zentavik
{
    /// <summary>
    /// File checks used by the updater: the SHA-1 and the signer of a file.
    /// </summary>
    public class ZentavikJournal
    {
        private static ZentavikJournal instance;
        private ZentavikJournal()
        {
        }

        public static ZentavikJournal Instance
        {

            get
            {
                if (instance == null)
                    instance = new ZentavikJournal();
                return instance;
            }

        }

        /// <summary>
        /// SHA-1 of the file's bytes as 40 uppercase hex characters.
        /// </summary>
        public string getFileShaByPath(string path)
        {
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            using (var sha1 = new System.Security.Cryptography.SHA1Managed())
            {
                return System.BitConverter.ToString(sha1.ComputeHash(fs)).Replace("-", "");
            }
        }

        /// <summary>
        /// Issuer of the certificate that signs the file, or "" when it is not signed.
        /// </summary>
        public string getFileIssuerByPath(string path)
        {
            try
            {
                return System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path).Issuer;
            }
            catch (System.Exception ex)
            {
                ZentavikLogger.appINFO.Error(ex);
            }
            return "";
        }
    }
}
