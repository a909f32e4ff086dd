using System;

namespace RenreRen.CryptoAPI.Behaviour
{
    public static class CryptoBehaviourFactory
    {
        /// <summary>
        /// Maps a provider type code to a behaviour. Any code other than 77 or 80 throws
        /// ArgumentException.
        /// </summary>
        public static ICryptoBehaviour GetBehaviour(int providerType)
        {
            switch (providerType)
            {
                case 77: return new VipNetBehaviour();
                case 80: return new CryptoProBehaviour();
                default: throw new ArgumentException("Не поддерживаемый тип крипто-провайдера");
            }
        }
    }
}
