using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>카톡 등으로 보내기 — 문서 그림을 클립보드에 복사하고 붙여넣기 안내를 띄운다.</summary>
internal static class ShareSupport
{
    /// <summary>
    /// 그림을 클립보드에 복사한다. 복사되면 누른 단추에 잠깐 '✔ 복사됨'을 보이고 안내를 띄운 뒤 true,
    /// 다른 프로그램이 클립보드를 잡고 있어 실패하면 알리고 false.
    /// </summary>
    public static bool CopyImage(IWin32Window owner, Image image, string title, Button? source = null)
    {
        try
        {
            var data = new DataObject();
            data.SetData(DataFormats.Bitmap, true, new Bitmap(image));
            Clipboard.SetDataObject(data, true, 10, 100);
        }
        catch (Exception ex) when (ex is ExternalException or ThreadStateException)
        {
            MessageBox.Show(owner, "그림을 클립보드에 복사하지 못했습니다. 잠시 뒤 다시 눌러 주세요.\n" + ex.Message, title,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (source is { IsDisposed: false })
        {
            var text = source.Text;
            source.Text = "✔ 복사됨";
            var timer = new System.Windows.Forms.Timer { Interval = 1500 };
            timer.Tick += (_, _) =>
            {
                timer.Dispose();
                if (!source.IsDisposed) source.Text = text;
            };
            timer.Start();
        }
        if (owner is Control c)
            UiHelpers.ShowToast(c, $"{title} 그림을 복사했습니다 — 카톡 대화창에서 Ctrl+V로 붙여넣어 보내세요.", null, 4000);
        return true;
    }
}
