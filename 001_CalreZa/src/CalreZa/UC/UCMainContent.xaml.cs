using System.Windows.Controls;
using App;
using Localization;

namespace CalreZa.UC;

public partial class UCMainContent : UserControl
{
    #region Variables 

    private static UCSetting? ucSetting = null;

    #endregion

    public UCMainContent(string title, string subTitle)
    {
        InitializeComponent();

        titleText.Text = title;
        subTitleText.Text = subTitle;

        // The page is chosen by comparing the title with localized strings, so a title that
        // matches neither leaves the content host empty.
        if (title == StringTable.LocalizedText211())
        {
            UCDownloadList downloadList = new();
            contentHost.Content = downloadList;
            SharedState.Current(downloadList);
        }
        else if (title == StringTable.LocalizedText212())
        {
            // The settings control is static and built once, so every instance shows the same one
            // object; an earlier page's host lets go of it first.
            if (ucSetting == null) ucSetting = new();
            else if (ucSetting.Parent is ContentControl earlierHost) earlierHost.Content = null;
            contentHost.Content = ucSetting;
        }
    }
}
