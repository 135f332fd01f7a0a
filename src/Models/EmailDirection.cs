/*
 * Marks an email as received or sent; default(EmailDirection) is Incoming.
 */
namespace MyMailFinder.Models;

public enum EmailDirection
{
    Incoming,
    Outgoing,
}
