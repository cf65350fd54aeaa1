namespace ALVALIX.Networking
{
    //Interface for objects that can be handed out and taken back by our pure C# pool
    public interface IPureCSharpPoolElement
    {
        /// <summary>
        /// Implementers store the value as given. LoggerAnalyticsBatch uses a plain auto-property.
        /// </summary>
        bool CreatedByPool { get; set; }

        //Called when the element goes back into the pool
        void ReturnedToPool();
    }
}
