/*
 * Card data built from an image, resource keys for title and description, and an automation name.
 * The constructor stores the title and description arguments as keys rather than display text.
 */
using System.Windows.Media;

namespace MELVINIX.Core.Model;

public sealed class InformationCard
{
    public InformationCard(ImageSource image, string title, string description, string automationName)
    {
        Image = image;
        TitleKey = title;
        DescriptionKey = description;
        AutomationName = automationName;
    }

    public ImageSource Image { get; init; }

    public string TitleKey { get; init; }

    public string DescriptionKey { get; init; }

    public string AutomationName { get; init; }
}
