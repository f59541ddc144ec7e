namespace ZenriTra.Shell.ViewModels;

/// <summary>What the owner asked at the close sign, for closing a file with unfinished work.</summary>
public enum CloseChoice { Export, Discard, Cancel }
