namespace Elvabex.Core
{
}
