/*
 * Holds an immutable feedback draft: an Id with its content and contact text.
 */

namespace JijianLuping.Desktop;

internal sealed record FeedbackDraft(string Id, string Content, string Contact);
