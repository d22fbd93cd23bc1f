/*
 * One feedback entry and its optional reply, as listed by MyFeedbackAsync.
 */
namespace JijianLuping.Core.Services;

internal sealed record UserFeedback(string Id, string Content, DateTimeOffset CreatedAt, string? Reply, DateTimeOffset? RepliedAt);
