using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.SimpleViews.Navigation;
using Core.SimpleViews.Receiving.Models;
using Core.SimpleViews.Receiving.Services;
using Core.SimpleViews.Receiving.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Core.SimpleViews.Receiving.ViewModels;

/// <summary>
/// The receivables list: purchase orders and shipped transfer orders the user may receive, a text
/// filter over them, and the steps to receive an order or to receive without a purchase order.
/// </summary>
public class ReceivablesViewModel : ZenViewModel
{
    readonly IReceivableService _service;
    readonly INavigationService _nav;

    string _filterText = "";
    bool _isNavigating;

    public ObservableCollection<ReceivableOrderModel> Receivables { get; } = [];
    public ObservableCollection<ReceivableOrderModel> FilteredReceivables { get; } = [];

    /// <summary>
    /// Setting the text re-filters the list straight away.
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set
        {
            _filterText = value ?? "";
            OnPropertyChanged();
            ApplyFilter();
        }
    }

    public IAsyncRelayCommand<ReceivableOrderModel> OrderSelectedCommand { get; }
    public IAsyncRelayCommand ReceiveWithoutPOCommand { get; }

    public ReceivablesViewModel(IReceivableService service, INavigationService nav)
    {
        _service = service;
        _nav = nav;
        OrderSelectedCommand = new AsyncRelayCommand<ReceivableOrderModel>(OnOrderSelectedAsync);
        ReceiveWithoutPOCommand = new AsyncRelayCommand(OnReceiveWithoutPOAsync);
    }

    public async Task LoadDataAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var receivables = await _service.LoadDataAsync();
            Receivables.Clear();
            foreach (var r in receivables)
                Receivables.Add(r);
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Matches the display id, the alternate PO number and the supplier or warehouse name,
    /// ignoring case; an empty filter shows every order.
    /// </summary>
    void ApplyFilter()
    {
        var term = _filterText.Trim();
        FilteredReceivables.Clear();
        foreach (var r in Receivables)
        {
            if (term.Length == 0
                || r.DisplayId.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.PurchaseOrderAltId.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.DisplayDetail.Contains(term, StringComparison.OrdinalIgnoreCase))
                FilteredReceivables.Add(r);
        }
    }

    /// <summary>
    /// Opens the receive page for the order; a second tap while the push is under way is ignored.
    /// </summary>
    async Task OnOrderSelectedAsync(ReceivableOrderModel order)
    {
        if (order == null || _isNavigating) return;
        _isNavigating = true;
        try
        {
            await _nav.PushAsync<ReceiveDetailsPage, ReceivableOrderModel>(order);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            _isNavigating = false;
        }
    }

    async Task OnReceiveWithoutPOAsync()
    {
        if (_isNavigating) return;
        _isNavigating = true;
        try
        {
            var page = ServiceHelper.Services.GetRequiredService<ReceiveWithoutPOPage>();
            await _nav.PushAsync(page);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            _isNavigating = false;
        }
    }
}
