namespace Core.Templates.ReceiveWOPO
{
    // The steps of ReceiveWOPOGeneralPage's carousel, placeholders with no content; each is bound
    // to its ReceiveWOPOCarouselObject.

    /// <summary>
    /// Step 1: supplier and location.
    /// </summary>
    public class GeneralTemplate : ContentView
    {
    }

    /// <summary>
    /// Step 2: the items received.
    /// </summary>
    public class ItemTemplate : ContentView
    {
    }

    /// <summary>
    /// Step 3: confirm the receipt.
    /// </summary>
    public class ConfirmTemplate : ContentView
    {
    }
}
