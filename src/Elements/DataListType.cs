/*
 * Four list kinds, numbered 0 to 3 implicitly by declaration order.
 */
namespace Core.Elements;

public enum DataListType
{
    ReceiveDataList,
    ReceivePODataList,
    ReceiveNoPODataList,
    PickDataList,
}
