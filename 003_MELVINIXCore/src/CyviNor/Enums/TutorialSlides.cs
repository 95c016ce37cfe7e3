/*
 * Identifies the tutorial slides: home, IP address and location.
 */
namespace CyviNor.Enums;

public enum TutorialSlides
{
    Home,
    IpAddress,
    Location
}
