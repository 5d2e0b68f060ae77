using System.Windows.Input;

namespace Core.Elements
{
    /// <summary>
    /// One scanned serial in a serial list: its number, the command that removes it from the
    /// list (called with the number) and the automation id of its remove button.
    /// </summary>
    public class SerialViewModel
    {
        public string SerialNumber { get; }
        public ICommand RemoveSerialCommand { get; }
        public string AutomationId { get; }

        public SerialViewModel(string serialNumber, ICommand removeSerialCommand, string automationId)
        {
            SerialNumber = serialNumber;
            RemoveSerialCommand = removeSerialCommand;
            AutomationId = automationId;
        }
    }

    /// <summary>
    /// A row of a serial list: the serial number and its view model.
    /// </summary>
    public class SerialViewModelContainer
    {
        public string SerialNo { get; }
        public SerialViewModel SVM { get; }

        public SerialViewModelContainer(string serialNo, SerialViewModel svm)
        {
            SerialNo = serialNo;
            SVM = svm;
        }
    }
}
