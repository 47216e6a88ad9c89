namespace BriviNix;

// System is the default; Palette.For shows anything but Dark as Light.
public enum EditorTheme { System, Light, Dark }

// The values are font weights, because EditorTab hands them straight to the style's weight.
public enum TextWeight { SemiLight = 350, Normal = 400 }
