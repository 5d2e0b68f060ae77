using Core.Data;

namespace Core.Templates.ReceiveWOPO
{
    /// <summary>
    /// One step of ReceiveWOPOGeneralPage's carousel: the view type that shows the step and the
    /// receipt that all steps share.
    /// </summary>
    public class ReceiveWOPOCarouselObject
    {
        public ReceiveWOPOModel Model { get; }

        /// <summary>
        /// The view that CarouselManager shows for this step.
        /// </summary>
        public Type Type { get; set; }

        public ReceiveWOPOCarouselObject(ref ReceiveWOPOModel model)
        {
            Model = model;
        }
    }
}
