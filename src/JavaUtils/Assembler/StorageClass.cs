namespace JavaUtils.Assembler
{
    /// <summary>
    /// How a value is held on the operand stack and in local variables.
    /// </summary>
    public enum StorageClass
    {
        None,
        Reference,
        Float,
        Integer,
        Long,
        Double
    }
}
