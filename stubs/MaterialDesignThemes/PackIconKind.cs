/*
 * Stand-in for the MaterialDesignThemes package, which no registry here serves. It holds only the
 * icon kinds the report cards name.
 */
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    PackageVariant,
    ChartLine,
    CalendarMonth
}
