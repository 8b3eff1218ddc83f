// Stand-in for the nopCommerce host: languages, written from the plug-in's calls.
namespace Nop.Core.Domain.Localization;

public partial class Language : BaseEntity
{
    public string Name { get; set; }
    public string LanguageCulture { get; set; }
    public string UniqueSeoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}
