namespace RenreRen.Messaging.Behaviours.WebReport
{
    /// <summary>
    /// Ответ на запрос поиска контейнера
    /// </summary>
    public class FindContainerResponse
    {
        /// <summary>
        /// Полный путь к закрытому ключу, если контейнер существует
        /// </summary>
        public string ContainerPath { get; set; }
        /// <summary>
        /// Существует ли контейнер
        /// </summary>
        public bool ContainerExists { get; set; }
    }
}
