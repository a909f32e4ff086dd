using System;

namespace RenreRen.CryptoAPI.Behaviour
{
    public static class CryptoBehaviourFactory
    {
        /// <summary>
        /// Maps a provider type code to a behaviour. Any code other than VipNet's or CryptoPro's throws
        /// ArgumentException.
        /// </summary>
        public static ICryptoBehaviour GetBehaviour(int providerType)
        {
            switch (providerType)
            {
                case (int)CryptoProvider.VipNet: return new VipNetBehaviour();
                case (int)CryptoProvider.CryptoPro: return new CryptoProBehaviour();
                default: throw new ArgumentException("Не поддерживаемый тип крипто-провайдера");
            }
        }
    }
}
