namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Usuario elegible para firmar un documento.
/// </summary>
public sealed record SigningUser(Guid Id, string Name, string JobTitle)
{
    /// <summary>El cargo, cuando lo hay, va pegado al nombre para distinguir homónimos.</summary>
    public string Label => string.IsNullOrWhiteSpace(JobTitle) ? Name : Name + " · " + JobTitle;
}
