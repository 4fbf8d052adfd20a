namespace WinTools.Core;

public enum MdStyle { Text, Bold, Italic, BoldItalic, Code, Strike, Link }

public enum TokKind { Plain, Keyword, String, Comment, Number, Type, Func, Punct, Added, Removed, Meta }
