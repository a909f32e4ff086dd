namespace RenreRen.CryptoAPI.Behaviour
{
    /// <summary>
    /// Особенности криптопровайдера: имя контейнера и путь к файлу запроса.
    /// </summary>
    public interface ICryptoBehaviour
    {
        string GetContainerName(string containerName);
        string GetRequestFilePath(string containerName);
    }
}
