namespace VCExtensibleStorageExtension
{
    /// <summary>
    /// Marks a class whose <see cref="Attributes.FieldAttribute"/> properties are stored in an
    /// Entity of the schema named by its <see cref="Attributes.SchemaAttribute"/>.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IRevitEntity
    {
    }
}
