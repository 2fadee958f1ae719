namespace Common.Mapping;

/// <summary>
/// Controls how null source values are handled.
/// </summary>
public enum NullMode { Auto, Ignore, Overwrite }
