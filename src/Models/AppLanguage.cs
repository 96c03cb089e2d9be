/*
 * Lists the two interface languages the application can use.
 */
namespace StreamCam.Models;

public enum AppLanguage
{
    English,
    Arabic
}
