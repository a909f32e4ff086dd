/*
 * Maps the .NET StoreName values onto the plugin's TCL_Store values and back. Each listed store
 * has its counterpart, and anything unlisted falls back to My or MY_STORE. Converting any
 * TCL_Store to a StoreName and back returns the same value.
 */
using System.Security.Cryptography.X509Certificates;

namespace RenreRen.CryptoAPI
{
    /// <summary>
    /// Хранилища сертификатов текущего пользователя.
    /// </summary>
    public enum TCL_Store
    {
        /// <summary>
        /// Has the implicit value 0, so default(TCL_Store) is MY_STORE.
        /// </summary>
        MY_STORE,
        ADDRESSBOOK_STORE,
        ROOT_STORE,
        CA_STORE,
        AUTHROOT_STORE,
        TRUSTEDPEOPLE_STORE,
        TRUSTEDPUBLISHER_STORE,
        DISALLOWED_STORE
    }

    /// <summary>
    /// Both methods map the same seven pairs and share one fallback, which keeps the two directions
    /// consistent.
    /// </summary>
    public static class AtclStoreDefiner
    {
        /// <summary>
        /// Сопоставляет хранилище .NET хранилищу плагина.
        /// </summary>
        public static TCL_Store GetAtclStore(StoreName storeName)
        {
            switch (storeName)
            {
                case StoreName.AddressBook: return TCL_Store.ADDRESSBOOK_STORE;
                case StoreName.Root: return TCL_Store.ROOT_STORE;
                case StoreName.CertificateAuthority: return TCL_Store.CA_STORE;
                case StoreName.AuthRoot: return TCL_Store.AUTHROOT_STORE;
                case StoreName.TrustedPeople: return TCL_Store.TRUSTEDPEOPLE_STORE;
                case StoreName.TrustedPublisher: return TCL_Store.TRUSTEDPUBLISHER_STORE;
                case StoreName.Disallowed: return TCL_Store.DISALLOWED_STORE;
                // Covers StoreName.My as well as any value not listed above.
                default: return TCL_Store.MY_STORE;
            }
        }

        /// <summary>
        /// Обратное сопоставление: хранилище .NET для хранилища плагина.
        /// </summary>
        public static StoreName GetStoreName(TCL_Store store)
        {
            switch (store)
            {
                case TCL_Store.ADDRESSBOOK_STORE: return StoreName.AddressBook;
                case TCL_Store.ROOT_STORE: return StoreName.Root;
                case TCL_Store.CA_STORE: return StoreName.CertificateAuthority;
                case TCL_Store.AUTHROOT_STORE: return StoreName.AuthRoot;
                case TCL_Store.TRUSTEDPEOPLE_STORE: return StoreName.TrustedPeople;
                case TCL_Store.TRUSTEDPUBLISHER_STORE: return StoreName.TrustedPublisher;
                case TCL_Store.DISALLOWED_STORE: return StoreName.Disallowed;
                // Covers MY_STORE, and also any integer cast to TCL_Store that is not a named
                // member.
                default: return StoreName.My;
            }
        }
    }
}
