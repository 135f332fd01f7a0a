/*
 * Lists the two ways an account can authenticate; Password is the enum's default value.
 */
namespace MyMailFinder.Models;

public enum AuthType
{
    Password,
    OAuth2,
}
