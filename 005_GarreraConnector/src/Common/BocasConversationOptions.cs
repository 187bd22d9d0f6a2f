namespace Garrera.Connector.Common.Configuration
{
    /// <summary>
    /// Where Bocas is and how long a reply to it may take; bound from the configuration section
    /// "BocasConversation".
    /// </summary>
    public class BocasConversationOptions
    {
        public const string SectionName = "BocasConversation";

        public string Endpoint { get; set; }

        public int ReplyMustArriveInNumberOfSeconds { get; set; }
    }
}
