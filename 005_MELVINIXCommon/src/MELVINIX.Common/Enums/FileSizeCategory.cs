/*
 * Three size buckets, ordered Small to Large with implicit values 0 to 2.
 */
namespace MELVINIX.Common.Enums;

public enum FileSizeCategory
{
    Small,
    Medium,
    Large
}
