/*
 * Two subscription states; NoSubscription is 0, the default value.
 */
namespace BooruNav.Services
{
    enum SubscriptionStatus
    {
        NoSubscription,
        Active
    }
}
