namespace BarcodeLabelMaker.Views;

/// <summary>Active design tool.</summary>
public enum DesignTool { Select, Text, Barcode, Line, Box, Ellipse, Image }
