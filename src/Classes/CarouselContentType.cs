/*
 * Two carousel content kinds; implicit values 0 and 1 follow declaration order.
 */
namespace Core.Classes;

public enum CarouselContentType
{
    ReceiveWOPO,
    EasyLocationMove,
}
