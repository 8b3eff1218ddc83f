// Stand-in for the nopCommerce host: languages and locale resources, written from the plug-in's calls and the host's needs.
namespace Nop.Core.Domain.Localization;

public partial class Language : BaseEntity
{
    public string Name { get; set; }
    public string LanguageCulture { get; set; }
    public string UniqueSeoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}
