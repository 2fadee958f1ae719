namespace Common.Mapping;

public enum NullMode {
    Auto,
    Ignore,
    Overwrite,
}
