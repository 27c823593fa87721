namespace JalvaTec;

/// <summary>프로그램 그림: 창 아이콘과 톱니 그림.</summary>
internal static class IconService
{
    /// <summary>실행 파일에 든 아이콘. 없거나 읽지 못하면 null(창은 기본 아이콘).</summary>
    public static Icon? AppIcon()
    {
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotImplementedException or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>size 픽셀 톱니(설정) 그림을 color로.</summary>
    public static Image GearIcon(int size, Color color) => StandardUiIcons.Bitmap("\uE713", size, color);
}
