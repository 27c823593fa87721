namespace JalvaTec;

/// <summary>파레트의 어느 칸을 옮기는 일인가. 이 넷이다.</summary>
internal static class PalletKind
{
    /// <summary>
    /// These strings are what gets stored; Return is stored as "out". Sign gives -1 to Return, Ship
    /// and any unknown string.
    /// </summary>
    public const string In      = "in";   // 입고 — 화물칸에 싣는 일
    public const string Return  = "out";  // 반납 — 갖고 있던 것을 되돌려주는 일
    public const string Ship    = "ship"; // 출고 — 화물칸에서 내리는 일
    public const string Collect = "collect"; // 회수 — 고객에게서 되돌려받는 파레트

    /// <summary>종류를 한국어로 적는다. 모르는 종류는 그대로 돌려준다.</summary>
    public static string Label(string kind) => kind switch
    {
        In      => "입고",
        Ship    => "출고",
        Collect => "회수",
        Return  => "반납",
        _       => kind,
    };

    /// <summary>재고가 늘거나 주는 방향. 입고와 회수는 늘고, 나머지는 준다.</summary>
    public static int Sign(string kind) => kind is In or Collect ? 1 : -1;

    /// <summary>모든 종류.</summary>
    public static readonly string[] All = { In, Ship, Collect, Return };
}
