/*
 * Gathers the message type names as string constants, grouped by a dotted prefix for sign-in, chat
 * and task actions, with unprefixed names for ping, pong, error and users.
 */
namespace Cytevio.Shared;

public static class PacketTypes
{
    /// <summary>
    /// Each value is distinct text, so code comparing these strings can tell every message kind
    /// apart.
    /// </summary>
    public const string Register   = "auth.register";
    public const string Login      = "auth.login";
    public const string AuthOk     = "auth.ok";
    public const string AuthError  = "auth.error";
    public const string Logout     = "auth.logout";

    public const string Ping       = "ping";
    public const string Pong       = "pong";
    public const string Error      = "error";

    public const string Users      = "users";

    public const string ChatSend   = "chat.send";
    public const string ChatMessage = "chat.msg";
    public const string ChatPurge  = "chat.purge";

    public const string TaskCreate = "task.create";
    public const string TaskUpdate = "task.update";
    public const string TaskMove   = "task.move";
    public const string TaskDelete = "task.delete";
    public const string TaskUpsert = "task.upsert";
    public const string TaskDeleted = "task.deleted";
}
