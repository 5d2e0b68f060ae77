/*
 * Contravariant (in T): an IAcceptParameter<object> also serves as IAcceptParameter<string>.
 */
namespace Core.SimpleViews.GeneralServices;

public interface IAcceptParameter<in T>
{
    Task ApplyParameterAsync(T parameter);
}
