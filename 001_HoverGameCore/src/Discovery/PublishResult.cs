/*
 * Four publish outcomes numbered 0 to 3, so an unset value reads Created.
 */
namespace HoverGame.Core.Discovery;

public enum PublishResult { Created, Updated, Forbidden, BadRequest }
