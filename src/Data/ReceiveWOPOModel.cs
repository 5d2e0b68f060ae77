/*
 * Holds the state of receiving without a purchase order: the chosen supplier, location and
 * receipt, the received item and serial lists, and the observable list shown in the view. Each
 * property setter raises PropertyChanged with the property's name, so bindings refresh when a
 * value is replaced. Edits inside the plain lists raise nothing through this class; ItemListView,
 * being an ObservableCollection, reports its own changes.
 */
using Core.Elements;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Core.Data
{
    public class ReceiveWOPOModel : INotifyPropertyChanged
    {
        private Supplier supplier;
        private InvLocation location;
        private Receipt receipt;
        private List<ReceivedNoPoItem> items;
        private List<ReceivedNoPoSerial> serials;
        /// <summary>
        /// ItemListView starts as an empty collection, while Supplier, Location and Receipt start
        /// null.
        /// </summary>
        private ObservableCollection<ReceiveNoPOViewModel> itemListView = new ObservableCollection<ReceiveNoPOViewModel>();

        public Supplier Supplier
        {
            get => supplier;
            set
            {
                supplier = value;
                OnPropertyChanged("Supplier");
            }
        }

        public InvLocation Location
        {
            get => location;
            set
            {
                location = value;
                OnPropertyChanged("Location");
            }
        }

        public Receipt Receipt
        {
            get => receipt;
            set
            {
                receipt = value;
                OnPropertyChanged("Receipt");
            }
        }

        public List<ReceivedNoPoItem> ReceiveNoPoItems
        {
            get => items;
            set
            {
                items = value;
                OnPropertyChanged("ReceiveNoPoItems");
            }
        }

        public List<ReceivedNoPoSerial> ReceiveNoPoSerials
        {
            get => serials;
            set
            {
                serials = value;
                OnPropertyChanged("ReceiveNoPoSerials");
            }
        }

        public ObservableCollection<ReceiveNoPOViewModel> ItemListView
        {
            get => itemListView;
            set
            {
                itemListView = value;
                OnPropertyChanged("ItemListView");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises nothing when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The lists are assigned through their setters, so both start empty rather than null.
        /// </summary>
        public ReceiveWOPOModel()
        {
            ReceiveNoPoItems = new List<ReceivedNoPoItem>();
            ReceiveNoPoSerials = new List<ReceivedNoPoSerial>();
        }
    }
}
