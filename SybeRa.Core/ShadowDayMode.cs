/*
 * Shadow study choices: which days, which hours, how hours are written, and the time basis.
 */
namespace SybeRa.Core;


public enum ShadowDayMode { SpringEquinox, StandardDays, SpecifiedDate, Custom }

public enum ShadowTimeMode { Daylight, EightToSixteen }

public enum ShadowHourFormat { Hours, HoursAndMinutes }

public enum ShadowTimeBasis { ApparentSolar, JapanStandard }
