namespace Evvano.Pos.Printing;

public enum PrinterKind { None, Windows, Network }
public enum PaperWidth { Mm80 = 80, Mm58 = 58 }
