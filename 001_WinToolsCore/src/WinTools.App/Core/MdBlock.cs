namespace WinTools.Core;

public abstract record MdBlock;
