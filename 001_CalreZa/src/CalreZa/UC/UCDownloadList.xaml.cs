using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Core;

namespace CalreZa.UC;

/// <summary>
/// The home page game list: one UCGameItem per catalogue product, in catalogue sequence order
/// until a product is moved to the top. Every member may be called from any thread.
/// </summary>
public partial class UCDownloadList : UserControl
{
    public UCDownloadList()
    {
        InitializeComponent();
    }

    private IEnumerable<UCGameItem> Items => GameListPanel.Children.OfType<UCGameItem>();

    /// <summary>Each card carries its product id in Tag, the id it was built for.</summary>
    private UCGameItem? FindItem(string? productId) =>
        Items.FirstOrDefault(item => string.Equals(item.Tag as string, productId, StringComparison.Ordinal));

    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.Invoke(action);
    }

    /// <summary>
    /// Puts the list back in catalogue order, adding a card for each product that has none yet;
    /// existing cards are kept, so a running download keeps its card.
    /// </summary>
    public void SetToDefaultControl()
    {
        OnUi(() =>
        {
            var ordered = new List<UCGameItem>();
            foreach (var product in (AppState.ProductCatalog?.Products ?? new()).OrderBy(p => p.Sequence))
            {
                if (string.IsNullOrWhiteSpace(product.ProductId) || ordered.Any(i => Equals(i.Tag, product.ProductId)))
                    continue;

                ordered.Add(FindItem(product.ProductId) ?? new UCGameItem(product.ProductId, product.ProductImg) { Tag = product.ProductId });
            }

            GameListPanel.Children.Clear();
            ordered.ForEach(item => GameListPanel.Children.Add(item));
            ListScrollViewer.ScrollToTop();
        });
    }

    /// <summary>Builds the list if it is still empty, then reloads every card.</summary>
    public void ReloadData()
    {
        OnUi(() =>
        {
            if (!Items.Any())
                SetToDefaultControl();

            foreach (UCGameItem item in Items.ToList())
                item.ReloadData();
        });
    }

    /// <summary>Moves the product's card to the top of the list and scrolls to it.</summary>
    public void ReSortGameList(string productId)
    {
        OnUi(() =>
        {
            UCGameItem? item = FindItem(productId);
            if (item == null)
                return;

            if (GameListPanel.Children.IndexOf(item) > 0)
            {
                GameListPanel.Children.Remove(item);
                GameListPanel.Children.Insert(0, item);
            }

            ListScrollViewer.ScrollToTop();
        });
    }

    /// <summary>Web start: the product that ResolveProductAsync put in AppState.WebStartProductId.</summary>
    public void PreStartDownload()
    {
        OnUi(() => FindItem(AppState.WebStartProductId)?.PreStartDownload());
    }

    public void PreSelectGamePath()
    {
        OnUi(() => FindItem(AppState.WebStartProductId)?.PreSelectGamePath());
    }

    /// <summary>A removed product's card drops its installed state and reloads.</summary>
    public void NotifyScatterRemoveSuccess(string productId)
    {
        OnUi(() => FindItem(productId)?.ResetAndReload());
    }
}
