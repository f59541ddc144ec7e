namespace ZenriTra.Shell.Settings;

/// <summary>The extraction date shape (never the data — the compiled core's own setting).</summary>
public enum DateDisplayFormat { Iso, DayMonthYear, MonthDayYear }

/// <summary>How many cores distillation uses.</summary>
public enum CpuUse { AllCores, SingleCore }

/// <summary>What the file chooser offers.</summary>
public enum ExportSelection { Everything, CsvPair, ContractsWorkbook, DldPreset, RentRoll }

/// <summary>The language the Register and the rent roll are written in: English, or the interface language.</summary>
public enum ExportLanguage { English, Interface }
