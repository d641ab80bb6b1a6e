/*
 * PublishResult names how publishing a server ended, and PublishOutcome pairs that result with a
 * token.
 */
namespace HoverGame.Core.Discovery
{
    public enum PublishResult
    {
        Created,
        Updated,
        Forbidden,
        BadRequest,
        RateLimited
    }

    public readonly record struct PublishOutcome(PublishResult Result, string Token)
    {
        /// <summary>
        /// Only Created carries a token; the other factories and fields leave it null.
        /// </summary>
        public static PublishOutcome Created(string token) => new(PublishResult.Created, token);
        public static PublishOutcome Updated() => new(PublishResult.Updated, null);
        public static readonly PublishOutcome Forbidden = new(PublishResult.Forbidden, null);
        public static readonly PublishOutcome Bad = new(PublishResult.BadRequest, null);
    }
}
