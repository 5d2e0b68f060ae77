using Core.Templates.ReceiveWOPO;

namespace Core.Classes
{
    /// <summary>
    /// Item template of a step carousel: each step is shown by the view type it names, one
    /// template a type.
    /// </summary>
    public class CarouselManager : DataTemplateSelector
    {
        // The flow the carousel shows. Only ReceiveWOPO's steps (ReceiveWOPOCarouselObject) exist.
        private readonly CarouselContentType contentType;
        private readonly Dictionary<Type, DataTemplate> templates = new Dictionary<Type, DataTemplate>();

        public CarouselManager(CarouselContentType contentType)
        {
            this.contentType = contentType;
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            Type type = ((ReceiveWOPOCarouselObject)item).Type;
            if (!templates.TryGetValue(type, out DataTemplate template))
                templates[type] = template = new DataTemplate(type);
            return template;
        }
    }
}
