namespace RibbonLink.Apply;

internal enum Role { Line, Text, Fill }
