namespace Evvano.Pos.Ui.Services;

/// One notice in the stack. The id is its identity when rendered — sequenced, not derived from
/// text, so notices that happen to carry identical words never fight over one identity.
public record Notice(string Text, NoticeKind Kind, long Id);

public enum NoticeKind { Ok, Warn, Error }
