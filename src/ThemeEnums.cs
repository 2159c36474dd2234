/*
 * Named choices for button shape and style, tag backgrounds, menu layouts and background patterns;
 * UiKit switches on the shape, style and pattern values.
 */
namespace TorriFen;

public enum ButtonShape
{
	Rounded,
	Sharp,
	Pill,
	CutCorner,
	Bubble
}

public enum BtnStyle
{
	Filled,
	Outline,
	Gradient,
	Glass
}

public enum TagBg
{
	None,
	Pill,
	Card,
	Bubble,
	Banner,
	Glass,
	Underline
}

public enum MenuLayout
{
	Sidebar,
	Topbar,
	Grid,
	Dock,
	Wheel,
	Compact,
	Tablet,
	Rail,
	Mirror,
	Pills,
	Banner,
	Minimal
}

public enum Pattern
{
	None,
	Dots,
	Grid,
	Scanlines,
	Stars,
	Stripes,
	Waves,
	Hex
}
