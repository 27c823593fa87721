/*
 * Turns a toolbar key into a square icon bitmap between 16 and 512 pixels. Render first normalises
 * the key through Canonical and offers it, with the clamped size, to NewIconArt.Toolbar; it paints
 * its own vector art only when that call yields null. The fallback draws on a fixed 64-by-64
 * design grid scaled to the requested size. Draw picks a composition for each key, and a set of
 * small shape helpers fill and outline it from a shared palette. Keys publishes the canonical
 * names that Draw has a dedicated case for.
 */
namespace JalvaTec;

internal static class ToolbarArtwork
{
    /// <summary>
    /// Palette shared by every drawing helper. Ink is also the fixed outline colour that Round,
    /// Poly and Ellipse use for borders, and Paper serves both for page faces and for contrast
    /// strokes drawn over coloured shapes.
    /// </summary>
    private static readonly Color Ink = C("29465E"), Blue = C("2588CE"), Green = C("27976A"), Gold = C("F3B43F"), Orange = C("DB8033"), Purple = C("8760B4"), Red = C("DA6261"), Paper = C("F7FBFD"), Pale = C("E8F5FF"), Teal = C("279FA6");
    /// <summary>
    /// Prepends the hash so FromHtml parses the six-digit value as RGB; the palette fields are
    /// initialised once, when the class is first used.
    /// </summary>
    private static Color C(string hex) => ColorTranslator.FromHtml("#"+hex);
    /// <summary>
    /// Maps alias keys to the names that Draw and Keys use; both "settings" and
    /// "integration_settings" go to env_settings. Any other key, including one that is already
    /// canonical, comes back unchanged, so "purchases" becomes "partner_transaction_supplier" while
    /// "purchase" stays as it is. Matching is exact and case-sensitive.
    /// </summary>
    internal static string Canonical(string key) => key switch
    {
        "purchases"=>"partner_transaction_supplier","supplier_mgmt"=>"partner_supplier","store_mgmt"=>"partner_store","product_mgmt"=>"products","statements"=>"transaction_statement","orders"=>"delivery_order","telegram"=>"telegram_inbox","settings"or"integration_settings"=>"env_settings","remote"=>"remote_support","order_inbox"=>"customer_order_inbox","label_quick"=>"label_printer",_=>key
    };
    /// <summary>
    /// Returns a new bitmap on each call, either the one from NewIconArt.Toolbar or one painted
    /// here; the Graphics used for painting is disposed on exit, while the bitmap goes to the
    /// caller.
    /// </summary>
    public static Bitmap Render(string key,int size)
    {
        // Bounds the pixel size, so 8 becomes 16 and 1000 becomes 512, which keeps the fallback
        // scale factor between 0.25 and 8.
        size=Math.Clamp(size,16,512);
        // Any non-null result from the alternate artwork source wins, and the local vector art
        // below is used only as a fallback.
        if(NewIconArt.Toolbar(Canonical(key),size) is{} art)return art;
        // Premultiplied 32-bit ARGB keeps the transparent background and the antialiased edges
        // with their alpha.
        var bmp=new Bitmap(size,size,System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g=Graphics.FromImage(bmp);g.Clear(Color.Transparent);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // All artwork coordinates are in 64-unit space, and the scale maps them to pixels: at size
        // 32 the factor is 0.5, so a point at (64,64) lands on (32,32). The transform must be set
        // before Draw runs, because every helper draws in design units.
        g.ScaleTransform(size/64f,size/64f);Draw(g,Canonical(key));
        return bmp;
    }
    /// <summary>
    /// Paints the icon for a canonical key in 64-unit coordinates. Each case layers helpers in
    /// order, so later shapes cover earlier ones, which is why overlays such as Check, Coins or
    /// Person come last.
    /// </summary>
    private static void Draw(Graphics g,string key)
    {
        // Comparison is ordinal and case-sensitive. A key that matches no case, including an alias
        // not passed through Canonical, falls to the default sheet, so Draw never leaves the
        // bitmap empty.
        switch(key)
        {
        // The underscore-prefixed keys _excel and _printer have cases here but are absent from
        // Keys.
        case"_excel":Sheet(g,14,5,38,53,Green,true);Rect(g,20,25,26,7,Green);Line(g,Paper,33,25,33,32,1.5f);break;
        case"_printer":Sheet(g,17,4,30,32,Blue,false);Round(g,5,22,54,27,5,Pale);Rect(g,13,37,38,10,Ink);Rect(g,17,40,30,18,Paper);Line(g,Blue,23,47,41,47,2);Line(g,Ink,23,52,38,52,1.6f);Dot(g,49,30,2.5f,Green);break;
        // The paper disc covers the top of the tallest bar before the gauge arc and needle are
        // drawn on it.
        case"dashboard":Bars(g);Ellipse(g,33,5,25,25,Paper);Arc(g,Blue,36,8,19,19,185,170,3);Line(g,Ink,45,19,51,12,2.5f);Dot(g,45,19,2,Ink);break;
        case"purchase":Box(g,9,28,39,29);Arrow(g,Blue,34,4,false);break;
        case"sales":Box(g,9,28,39,29);Arrow(g,Green,34,4,true);break;
        // The arrow is scaled to 0.72 to fit inside the Scanner brackets, which frame the whole
        // canvas.
        case"auto_purchase":Box(g,13,27,33,27);Scanner(g,Blue);Arrow(g,Blue,35,8,false,.72f);break;
        case"order_input":Sheet(g,16,12,31,43,Green,true);Scanner(g,Green);Check(g,30,32,Green);break;
        case"ai_chat":Sheet(g,16,12,31,43,Purple,false);Scanner(g,Purple);Spark(g,47,16,8,Gold);break;
        // The supplier and store ledgers differ only in colour and arrow direction: down here, up
        // (true) in the next case.
        case"partner_transaction_supplier":Book(g,Blue);Arrow(g,Blue,38,31,false,.85f);break;
        case"partner_transaction_store":Book(g,Green);Arrow(g,Green,38,31,true,.85f);break;
        case"partner_supplier":Warehouse(g,Blue);Person(g,39,31,Orange,.7f);break;
        case"partner_store":Shop(g);Person(g,39,31,Green,.7f);break;
        case"customer_mgmt":Person(g,35,13,Teal,.85f);Person(g,16,20,Blue);break;
        case"commission":Sheet(g,8,8,34,46,Orange,false);Coins(g,33,39);Percent(g,20,23,Orange);break;
        case"product_transaction":Sheet(g,22,6,33,47,Blue,true);Box(g,5,31,27,25);break;
        case"receipt_issue":Receipt(g,13,5,32,49,Teal);Check(g,36,39,Green);break;
        case"delivery_order":Clipboard(g,Blue);Check(g,30,34,Green);break;
        case"customer_order_inbox":Tray(g,Teal);Person(g,11,7,Blue,.72f);Sheet(g,33,7,22,29,Teal,false);break;
        case"purchase_order":Clipboard(g,Orange);ArrowRight(g,Orange,30,39);break;
        case"po_board":Sheet(g,7,6,38,50,Orange,true);Pencil(g,30,26);break;
        case"po_vendors":Person(g,6,6,Teal,.7f);Tag(g,30,28,Orange);break;
        case"co_links":Sheet(g,20,6,36,48,Blue,true);Person(g,2,14,Green,.62f);break;
        case"co_hot":Sheet(g,11,5,41,53,Orange,true);break;
        case"transaction_statement":Sheet(g,11,5,41,53,Blue,true);break;
        case"tax_invoice":Sheet(g,8,5,35,49,Orange,true);Calculator(g,33,27,Orange);break;
        case"hometax_import":Sheet(g,10,5,35,48,Green,true);Arrow(g,Green,37,31,false,.8f);break;
        case"quotation":Sheet(g,9,6,37,49,Gold,true);Pencil(g,35,29);break;
        // The second arrow is the rightward one rotated 180 degrees about (61,35). Each point
        // (px,py) maps to (61-px,35-py), so the arrow points left across x 31 to 61 and y 13 to
        // 35. Save and Restore keep the rotation from affecting later drawing.
        case"receivable_payable":Coins(g,7,34);Coins(g,36,43);ArrowRight(g,Green,6,11,.9f);var s=g.Save();g.TranslateTransform(61,35);g.RotateTransform(180);ArrowRight(g,Blue,0,0,.9f);g.Restore(s);break;
        case"pass_report":Sheet(g,8,6,36,49,Teal,true);Shield(g,33,31,Green);break;
        // The paper ellipse is drawn over the filled polygon; the polygon's fill colour is given
        // inline rather than taken from the palette.
        case"meat_report":Sheet(g,8,6,34,49,Red,true);Poly(g,C("EB9391"),[new PointF(31,39),new PointF(37,30),new PointF(49,30),new PointF(58,39),new PointF(55,52),new PointF(43,57),new PointF(32,50)]);Ellipse(g,41,36,10,11,Paper);break;
        case"meat_management":Warehouse(g,Teal);Poly(g,Red,[new PointF(30,40),new PointF(38,31),new PointF(49,32),new PointF(59,41),new PointF(55,53),new PointF(43,58),new PointF(31,51)]);Ellipse(g,41,38,10,10,Paper);break;
        case"lease_archive":Poly(g,Orange,[new PointF(6,30),new PointF(27,10),new PointF(48,30)]);Rect(g,11,30,32,24,Paper);Rect(g,22,40,10,14,Orange);Sheet(g,36,22,22,30,Blue,false);break;
        case"hygiene_log":Clipboard(g,Teal);Check(g,22,30,Green);Ellipse(g,42,38,14,16,Blue);break;
        case"meat_trade_ledger":Sheet(g,8,6,34,48,Red,true);Ellipse(g,32,30,26,20,Red);Ellipse(g,40,36,8,7,Paper,false);break;
        case"doc_cabinet":Round(g,8,6,40,54,4,Blue);Rect(g,12,11,32,20,Paper);Rect(g,12,35,32,20,Paper);Rect(g,22,19,12,4,Ink);Rect(g,22,43,12,4,Ink);Sheet(g,36,4,22,28,Green,false);Ellipse(g,40,34,20,20,Gold);Ellipse(g,45,39,10,10,Orange);break;
        // Three large and two small ink squares on the paper tile form a square code pattern in
        // the top-right corner, with a check below it.
        case"meat_trace_scan":Poly(g,Red,[new PointF(4,30),new PointF(14,18),new PointF(30,18),new PointF(40,30),new PointF(35,46),new PointF(20,52),new PointF(6,44)]);Ellipse(g,15,27,10,10,Paper);Round(g,32,4,28,28,3,Paper);Rect(g,35,7,9,9,Ink);Rect(g,48,7,9,9,Ink);Rect(g,35,20,9,9,Ink);Rect(g,49,21,3,3,Ink,false);Rect(g,54,25,3,3,Ink,false);Check(g,34,40,Green);break;
        case"scale_catalog":Round(g,6,34,50,24,5,Teal);Round(g,11,40,26,11,2,Ink);Rect(g,14,43,4,5,Green);Rect(g,20,43,4,5,Green);Rect(g,26,43,4,5,Green);Rect(g,27,26,8,8,Ink);Round(g,6,20,50,7,3,Pale);Ellipse(g,20,6,15,14,Red);Rect(g,27,2,2,5,Green);Ellipse(g,42,38,16,16,Gold);Ellipse(g,46,42,8,8,Paper);Line(g,Ink,55,52,61,59,3f);break;
        case"hygiene_edu":OpenBook(g);Person(g,34,2,Green,.55f);break;
        case"group_buy":Person(g,10,5,Blue,.62f);Person(g,29,5,Green,.62f);Person(g,45,9,Orange,.5f);Basket(g);break;
        case"expense":Wallet(g);ArrowRight(g,Orange,31,7,.8f);break;
        case"card_expense":Round(g,6,13,48,34,5,Blue);Rect(g,7,22,46,7,Ink,false);Round(g,12,34,9,6,1,Gold);Coins(g,36,45);break;
        case"receipt_archive":FolderBack(g,Purple);Receipt(g,21,6,27,38,Purple);FolderFront(g,Purple);break;
        case"bank_transaction":Bank(g);ArrowRight(g,Green,25,40,.95f);break;
        case"cash_flow":Calendar(g,Green);Coins(g,36,43);break;
        case"products":Box(g,11,12,40,42);Tag(g,37,33,Blue);break;
        case"price_discount":Calendar(g,Blue);Tag(g,30,30,Red);Ellipse(g,2,38,8,8,Gold);Ellipse(g,16,52,8,8,Gold);Line(g,Ink,22,38,4,60,3);break;
        case"price_center":Tag(g,3,4,Green);Tag(g,15,18,Blue);Tag(g,27,32,Orange);Arrow(g,Red,46,6,true,.9f);Coins(g,40,44);break;
        // The connector lines are drawn before the three boxes so the boxes cover their ends.
        case"standard_item":Line(g,Ink,31,22,31,33,1.6f);Line(g,Ink,15,33,49,33);Line(g,Ink,15,33,15,41);Line(g,Ink,49,33,49,41);Box(g,23,5,19,18);Box(g,5,39,21,19);Box(g,39,39,21,19);break;
        case"stock":Box(g,6,34,25,24);Box(g,33,34,25,24);Box(g,20,8,25,24);break;
        case"stock_areas":Box(g,5,32,25,24);Box(g,33,32,25,24);Tag(g,18,4,Gold);break;
        // Switch sections share one variable scope, so the saved graphics states here, in
        // receivable_payable and in label_setup need distinct names (s, t, u). The gear's full
        // 64-unit drawing is scaled to 0.55 after the origin moves to (28,2), which puts its
        // centre near (45.6,19.6).
        case"workshop_stock":Box(g,5,28,32,28);var t=g.Save();g.TranslateTransform(28,2);g.ScaleTransform(.55f,.55f);Gear(g);g.Restore(t);break;
        // Translating the gear to (32,30) and halving it puts its centre at (48,46).
        case"label_setup":Tag(g,4,22,Gold);Tag(g,20,8,Blue);var u=g.Save();g.TranslateTransform(32,30);g.ScaleTransform(.5f,.5f);Gear(g);g.Restore(u);break;
        // Six bars 4.4 units apart, with widths alternating between 2.2 and 1.2, imitate a barcode
        // on the paper strip.
        case"label_printer":Round(g,6,12,52,26,6,Blue);Rect(g,16,30,32,28,Paper);for(int i=0;i<6;i++)Line(g,Ink,21+i*4.4f,36,21+i*4.4f,52,i%2==0?2.2f:1.2f);Dot(g,49,20,2.5f,Green);break;
        case"fresh_board":Poly(g,Blue,[new PointF(4,24),new PointF(32,6),new PointF(60,24)]);Rect(g,9,24,46,34,Paper);Box(g,14,42,16,14);Box(g,34,42,16,14);Box(g,24,29,16,13);break;
        case"delivery_staff":Person(g,3,8,Blue,.72f);Box(g,30,30,27,25);ArrowRight(g,Green,28,8,.75f);break;
        // The inner loop lays out a 3-by-3 keypad with 7-unit columns and 6-unit rows; only the
        // third column, x==2, is green.
        case"pos_link":Round(g,18,4,29,54,5,Ink);Round(g,22,9,21,24,2,Pale);for(int i=0;i<6;i++)Line(g,Ink,25+i*2.8f,15,25+i*2.8f,27,i%2==0?1.8f:.9f);for(int y=0;y<3;y++)for(int x=0;x<3;x++)Round(g,23+x*7,38+y*6,4,3,.7f,x==2?Green:Paper,false);break;
        case"employee_manage":Round(g,9,13,46,42,4,Paper);Rect(g,10,14,44,8,Blue,false);Round(g,26,5,12,13,3,Pale);Person(g,16,28,Blue,.67f);Line(g,Teal,38,34,48,34,2);Line(g,Ink,38,41,46,41,1.6f);break;
        case"payroll":Envelope(g,Blue);Coins(g,36,42);break;
        case"payroll_annual":Calendar(g,Blue);Coins(g,36,43);break;
        // Six payroll document keys share one sheet-with-coins picture.
        case"severance"or"pay_statement"or"withholding"or"yearend_tax"or"insurance_report"or"payroll_yearend":Sheet(g,12,6,30,44,Blue,false);Line(g,Ink,18,20,36,20,1.6f);Line(g,Ink,18,27,36,27);Line(g,Ink,18,34,30,34);Coins(g,38,43);break;
        case"attendance":Calendar(g,Teal);Clock(g,43,43,15);break;
        case"leave_manage":Calendar(g,Purple);Sun(g,44,40);break;
        case"pay_tax_docs":FolderBack(g,Teal);Sheet(g,20,6,28,39,Teal,false);FolderFront(g,Teal);Coins(g,38,43);break;
        case"contract_archive":FolderBack(g,Blue);Sheet(g,20,6,28,39,Blue,false);FolderFront(g,Blue);Pencil(g,39,34);break;
        case"business_card":Round(g,12,9,44,30,3,Pale);Round(g,5,22,48,33,3,Paper);Person(g,12,27,Purple,.6f);Line(g,Blue,32,33,46,33,2.5f);Line(g,Ink,32,41,44,41,1.6f);break;
        case"statistics":Bars(g);Line(g,Red,11,27,26,13,2.5f);Line(g,Red,26,13,38,19,2.5f);Line(g,Red,38,19,55,5,2.5f);break;
        // The pie starts at -90 degrees, the top, and sweeps 245 degrees clockwise over a pale
        // full circle; the rest of the circle stays unfilled.
        case"margin_analysis":Ellipse(g,7,8,45,45,Pale);Pie(g,Green,7,8,45,45,-90,245);Percent(g,22,23,Paper);break;
        case"sale_profit":Bars(g);Coins(g,37,42);break;
        case"vat_summary":Sheet(g,9,6,37,48,Purple,true);Percent(g,36,39,Purple);break;
        case"vat_agg":FolderBack(g,Purple);Sheet(g,20,7,29,40,Purple,true);FolderFront(g,Purple);Check(g,38,37,Green);break;
        case"purchase_sales_summary":Sheet(g,9,5,44,53,Blue,false);Rect(g,18,36,7,13,Blue);Rect(g,29,28,7,21,Green);Rect(g,40,33,6,16,Gold);break;
        // The area under the trend is filled first, without a border, then the axes and the three
        // segments are drawn. The loop centres a 5-unit paper dot on each vertex by offsetting it
        // 2.5 units.
        case"price_trend":Poly(g,Pale,[new PointF(15,43),new PointF(29,26),new PointF(40,32),new PointF(55,12),new PointF(55,52),new PointF(15,52)],false);Line(g,Ink,8,6,8,54,2);Line(g,Ink,8,54,58,54,2);Line(g,Blue,15,43,29,26,3);Line(g,Blue,29,26,40,32,3);Line(g,Blue,40,32,55,12,3);foreach(var p in new[]{new PointF(15,43),new PointF(29,26),new PointF(40,32),new PointF(55,12)})Ellipse(g,p.X-2.5f,p.Y-2.5f,5,5,Paper);break;
        case"partner_ranking":Rect(g,6,38,16,20,Blue);Rect(g,24,27,16,31,Gold);Rect(g,42,44,16,14,Teal);Star(g,32,13,11,Gold);break;
        case"daily_closing":Calendar(g,Blue);Check(g,28,32,Green);break;
        case"ledger":Book(g,Blue);break;
        case"data_management":Database(g);Shield(g,34,31,Green);break;
        case"legacy_import":Database(g);ArrowRight(g,Blue,3,33);break;
        // The two thick purple strokes cross at (45,45), forming a plus where a fourth tile would
        // sit.
        case"extensions":Round(g,8,8,20,20,3,Blue);Round(g,35,8,20,20,3,Teal);Round(g,8,35,20,20,3,Gold);Line(g,Purple,45,36,45,54,5);Line(g,Purple,36,45,54,45,5);break;
        case"remote_support":Monitor(g);Arc(g,Teal,22,17,21,22,180,180,3);Round(g,20,28,5,11,2,Teal);Round(g,41,28,5,11,2,Teal);break;
        case"remote_support_lounge":Monitor(g);Person(g,39,30,Green,.8f);break;
        case"env_settings":Gear(g);break;
        case"help":OpenBook(g);break;
        case"about":Monitor(g);Star(g,32,26,11,Gold);break;
        // The lid and handle are drawn after the can body so they overlap its top edge.
        case"trash":Poly(g,Pale,[new PointF(15,19),new PointF(49,19),new PointF(45,57),new PointF(19,57)]);Line(g,Blue,25,28,26,48,2.5f);Line(g,Blue,38,28,37,48,2.5f);Round(g,25,6,14,8,2,Pale);Round(g,11,13,42,6,2,Blue);break;
        case"activity_log":Clipboard(g,Teal);Clock(g,44,43,14);break;
        // The envelope is moved to (24,30) and scaled to 0.68 so it sits over the lower part of
        // the tall rounded shape.
        case"telegram_inbox":Round(g,12,4,27,47,4,Ink);Round(g,16,9,19,32,1,Paper);Dot(g,25,46,1.8f,Pale);Envelope(g,Blue,24,30,.68f);break;
        // Any key without a case, including unknown keys, gets this gridded blue sheet.
        default:Sheet(g,13,6,38,50,Blue,true);break;
        }
    }
    /// <summary>
    /// Each call creates and disposes its own pen. Round caps extend each end by half the width, so
    /// thick strokes reach slightly beyond the given points.
    /// </summary>
    private static void Line(Graphics g,Color color,float x1,float y1,float x2,float y2,float width=1.6f){using var p=new Pen(color,width){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round,LineJoin=System.Drawing.Drawing2D.LineJoin.Round};g.DrawLine(p,x1,y1,x2,y2);}
    /// <summary>
    /// A rectangle is a Round with zero radius, which takes the plain-rectangle branch.
    /// </summary>
    private static void Rect(Graphics g,float x,float y,float w,float h,Color c,bool border=true)=>Round(g,x,y,w,h,0,c,border);
    /// <summary>
    /// Fills a rectangle whose corners are quarter-circle arcs of the given radius, then outlines
    /// it in Ink at 1.5 unless border is false.
    /// </summary>
    private static void Round(Graphics g,float x,float y,float w,float h,float radius,Color c,bool border=true)
    {
        // GDI+ arcs take a bounding square, so the arc diameter is twice the radius; radius 5
        // gives 10-by-10 corner squares.
        using var path=new System.Drawing.Drawing2D.GraphicsPath();float r=radius*2;
        // A radius of zero or less yields a sharp rectangle. Otherwise the four 90-degree arcs run
        // clockwise from the top-left corner at 180 degrees, each in a square flush with its
        // corner (the top-right one at x+w-r). CloseFigure joins the last arc back to the first.
        if(r<=0)path.AddRectangle(new RectangleF(x,y,w,h));else{path.AddArc(x,y,r,r,180,90);path.AddArc(x+w-r,y,r,r,270,90);path.AddArc(x+w-r,y+h-r,r,r,0,90);path.AddArc(x,y+h-r,r,r,90,90);path.CloseFigure();}
        // The fill comes before the outline so the stroke, which is centred on the path edge,
        // stays fully visible.
        using var b=new SolidBrush(c);g.FillPath(b,path);if(border){using var p=new Pen(Ink,1.5f){LineJoin=System.Drawing.Drawing2D.LineJoin.Round};g.DrawPath(p,path);}
    }
    /// <summary>
    /// Fills the polygon and, unless border is false, outlines it with a round-joined Ink pen.
    /// </summary>
    private static void Poly(Graphics g,Color c,PointF[] points,bool border=true){using var b=new SolidBrush(c);g.FillPolygon(b,points);if(border){using var p=new Pen(Ink,1.5f){LineJoin=System.Drawing.Drawing2D.LineJoin.Round};g.DrawPolygon(p,points);}}
    /// <summary>
    /// Uses the same fill-then-outline order as Round, here on an ellipse with x, y, w and h as its
    /// bounding box.
    /// </summary>
    private static void Ellipse(Graphics g,float x,float y,float w,float h,Color c,bool border=true){using var b=new SolidBrush(c);g.FillEllipse(b,x,y,w,h);if(border){using var p=new Pen(Ink,1.5f);g.DrawEllipse(p,x,y,w,h);}}
    /// <summary>
    /// Takes a centre and radius instead of a box and never draws a border; Dot(49,30,2.5) fills
    /// the 5-by-5 box at (46.5,27.5).
    /// </summary>
    private static void Dot(Graphics g,float x,float y,float r,Color c)=>Ellipse(g,x-r,y-r,r*2,r*2,c,false);
    /// <summary>
    /// Strokes only; angles are in degrees, measured clockwise from the positive x axis because y
    /// grows downward.
    /// </summary>
    private static void Arc(Graphics g,Color c,float x,float y,float w,float h,float start,float sweep,float width){using var p=new Pen(c,width){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round};g.DrawArc(p,x,y,w,h,start,sweep);}
    /// <summary>
    /// Fills a wedge with no outline, using the same angle convention as Arc.
    /// </summary>
    private static void Pie(Graphics g,Color c,float x,float y,float w,float h,float start,float sweep){using var b=new SolidBrush(c);g.FillPie(b,x,y,w,h,start,sweep);}
    /// <summary>
    /// Draws a page with a 10-unit folded top-right corner, an accent header stroke, and either a
    /// table or text lines.
    /// </summary>
    private static void Sheet(Graphics g,float x,float y,float w,float h,Color accent,bool grid=false)
    {
        Poly(g,Paper,[new PointF(x,y),new PointF(x+w-10,y),new PointF(x+w,y+10),new PointF(x+w,y+h),new PointF(x,y+h)]);
        // The pale triangle is the folded flap drawn over the cut corner; the header stroke ends
        // 15 units short of the right edge to clear it.
        Poly(g,Pale,[new PointF(x+w-10,y),new PointF(x+w-10,y+10),new PointF(x+w,y+10)]);Line(g,accent,x+6,y+11,x+w-15,y+11,3);
        // The table fills from y+20 to y+h-8, with a row line at y+28 and a column line at 57% of
        // the width (w=38 puts it 21.66 units in). A second row line at y+36 is added only when h
        // exceeds 42, so h=53 gets it and h=40 does not.
        if(grid){Rect(g,x+6,y+20,w-12,h-28,Pale);Line(g,Ink,x+6,y+28,x+w-6,y+28,1);Line(g,Ink,x+w*.57f,y+20,x+w*.57f,y+h-8,1);if(h>42)Line(g,Ink,x+6,y+36,x+w-6,y+36,1);}
        else{Line(g,accent,x+6,y+20,x+w-6,y+20,1.6f);Line(g,Ink,x+6,y+27,x+w-6,y+27);if(h>38)Line(g,Ink,x+6,y+34,x+w-12,y+34);}
    }
    /// <summary>
    /// Draws a closed carton whose lid depth d is a quarter of the height.
    /// </summary>
    private static void Box(Graphics g,float x,float y,float w,float h)
    {
        // The body is a hexagon whose lower side corners sit 0.3·d above the bottom; h=28 gives
        // d=7 and puts those corners 2.1 units up.
        float d=h*.25f;Poly(g,C("E7AD66"),[new PointF(x,y+d),new PointF(x+w*.5f,y),new PointF(x+w,y+d),new PointF(x+w,y+h-d*.3f),new PointF(x+w*.5f,y+h),new PointF(x,y+h-d*.3f)]);
        // The top face is a rhombus whose lowest point, at y+2d, is where the centre seam starts
        // and runs down to the bottom.
        Poly(g,C("FFD493"),[new PointF(x,y+d),new PointF(x+w*.5f,y),new PointF(x+w,y+d),new PointF(x+w*.5f,y+d*2)]);Line(g,Ink,x+w*.5f,y+d*2,x+w*.5f,y+h,1.6f);
        // The two paper strokes form a tape band across the lid and a short flap hanging 6 units
        // down.
        Line(g,Paper,x+w*.27f,y+d*.5f,x+w*.76f,y+d*1.5f,3);Line(g,Paper,x+w*.76f,y+d*1.5f,x+w*.76f,y+d*1.5f+6,3);
    }
    /// <summary>
    /// Draws a down-pointing block arrow about 23 units wide and 28 tall at (x,y), scaled around
    /// that corner. For up, translating by (21,28) and rotating 180 degrees maps each point (px,py)
    /// to (21-px,28-py), so the tip at (10.5,28) moves to (10.5,0). The arrow thus flips within
    /// roughly the same box, and Save and Restore undo the transforms.
    /// </summary>
    private static void Arrow(Graphics g,Color c,float x,float y,bool up,float scale=1){var s=g.Save();g.TranslateTransform(x,y);g.ScaleTransform(scale,scale);if(up){g.TranslateTransform(21,28);g.RotateTransform(180);}Poly(g,c,[new PointF(6,0),new PointF(15,0),new PointF(15,15),new PointF(22,15),new PointF(10.5f,28),new PointF(-1,15),new PointF(6,15)]);g.Restore(s);}
    /// <summary>
    /// Right-pointing block arrow spanning 30 by 22 units from (x,y) at scale 1; the transforms are
    /// restored afterwards.
    /// </summary>
    private static void ArrowRight(Graphics g,Color c,float x,float y,float scale=1){var s=g.Save();g.TranslateTransform(x,y);g.ScaleTransform(scale,scale);Poly(g,c,[new PointF(0,6),new PointF(18,6),new PointF(18,0),new PointF(30,11),new PointF(18,22),new PointF(18,16),new PointF(0,16)]);g.Restore(s);}
    /// <summary>
    /// Draws four fixed L-brackets at the canvas corners (5 and 59) and takes no position; dx and
    /// dy are signed so each arm points 10 units inward.
    /// </summary>
    private static void Scanner(Graphics g,Color c){foreach(var (x,y,dx,dy)in new[]{(5,5,10,10),(59,5,-10,10),(5,59,10,-10),(59,59,-10,-10)}){Line(g,c,x,y,x+dx,y,3);Line(g,c,x,y,x,y+dy,3);}}
    /// <summary>
    /// Each stroke is drawn first in Paper at width 7 and then in colour at 4.5, leaving a light
    /// halo that keeps the mark readable over any background.
    /// </summary>
    private static void Check(Graphics g,float x,float y,Color c){Line(g,Paper,x-2,y+9,x+6,y+17,7);Line(g,Paper,x+6,y+17,x+22,y-2,7);Line(g,c,x-2,y+9,x+6,y+17,4.5f);Line(g,c,x+6,y+17,x+22,y-2,4.5f);}
    /// <summary>
    /// Eight vertices alternate between four tips at distance r and inner points at 0.3r on the
    /// diagonals, giving a four-pointed sparkle centred on (x,y).
    /// </summary>
    private static void Spark(Graphics g,float x,float y,float r,Color c)=>Poly(g,c,[new PointF(x,y-r),new PointF(x+r*.3f,y-r*.3f),new PointF(x+r,y),new PointF(x+r*.3f,y+r*.3f),new PointF(x,y+r),new PointF(x-r*.3f,y+r*.3f),new PointF(x-r,y),new PointF(x-r*.3f,y-r*.3f)]);
    /// <summary>
    /// Ten vertices step 36 degrees from -90 (straight up), alternating between radius r and 0.46r,
    /// which gives a five-pointed star; r=11 puts the inner points about 5.06 from the centre.
    /// </summary>
    private static void Star(Graphics g,float x,float y,float r,Color c){var pts=Enumerable.Range(0,10).Select(i=>{double a=(i*36-90)*Math.PI/180;float rr=i%2==0?r:r*.46f;return new PointF(x+(float)Math.Cos(a)*rr,y+(float)Math.Sin(a)*rr);}).ToArray();Poly(g,c,pts);}
    private static void Book(Graphics g,Color c){Round(g,12,6,38,50,3,c);Rect(g,17,8,3,45,Pale,false);Round(g,21,43,29,13,2,Paper);Line(g,Pale,25,48,47,48,1.6f);Line(g,Pale,25,52,47,52,1.6f);Round(g,26,14,17,17,2,Paper);Line(g,c,30,21,39,21,2);}
    /// <summary>
    /// Three rows 9 units apart, each with an unbordered checkbox in the accent colour and an ink
    /// text line.
    /// </summary>
    private static void Clipboard(Graphics g,Color c){Round(g,11,9,41,48,3,c);Rect(g,16,15,31,37,Paper);Round(g,23,5,18,10,3,Pale);for(int i=0;i<3;i++){Rect(g,21,23+i*9,3,3,c,false);Line(g,Ink,29,25+i*9,41,25+i*9,1.6f);}}
    /// <summary>
    /// The bottom edge zigzags 4 units up and down at fifths of the width.
    /// </summary>
    private static void Receipt(Graphics g,float x,float y,float w,float h,Color c){Poly(g,Paper,[new PointF(x,y),new PointF(x+w,y),new PointF(x+w,y+h),new PointF(x+w*.8f,y+h-4),new PointF(x+w*.6f,y+h),new PointF(x+w*.4f,y+h-4),new PointF(x+w*.2f,y+h),new PointF(x,y+h-4)]);Line(g,c,x+6,y+8,x+w-6,y+8,3);for(int i=0;i<3;i++)Line(g,Ink,x+6,y+17+i*7,x+w-6,y+17+i*7);}
    /// <summary>
    /// The stack is drawn from the lowest coin (i=2) up to the top one, so each upper coin covers
    /// the one below; a standing coin is drawn last, 10 units above the stack.
    /// </summary>
    private static void Coins(Graphics g,float x,float y){for(int i=2;i>=0;i--){Round(g,x,y+i*4,22,9,2,Gold);Ellipse(g,x,y+i*4,22,7,C("FFDA73"));}Ellipse(g,x+11,y-10,14,14,Gold);Ellipse(g,x+15,y-6,6,6,C("FFDA73"),false);}
    /// <summary>
    /// Two small rings and a slash 3 units wide make a percent sign about 17 by 18 units.
    /// </summary>
    private static void Percent(Graphics g,float x,float y,Color c){Ellipse(g,x,y,5,5,c,false);Ellipse(g,x+12,y+13,5,5,c,false);Line(g,c,x+16,y,x,y+18,3);}
    /// <summary>
    /// Two rows of three keys, spaced 6 across and 7 down, sit under the display.
    /// </summary>
    private static void Calculator(Graphics g,float x,float y,Color c){Round(g,x,y,24,32,3,c);Round(g,x+4,y+4,16,8,1,Paper);for(int r=0;r<2;r++)for(int i=0;i<3;i++)Round(g,x+4+i*6,y+17+r*7,4,4,.8f,Paper,false);}
    /// <summary>
    /// The rotation is 28 degrees about the pencil's top at (x,y), so the tip at local (3.5,32)
    /// ends up down and to the left.
    /// </summary>
    private static void Pencil(Graphics g,float x,float y){var s=g.Save();g.TranslateTransform(x,y);g.RotateTransform(28);Rect(g,0,0,7,24,Gold);Rect(g,0,0,7,5,Red);Poly(g,Paper,[new PointF(0,24),new PointF(7,24),new PointF(3.5f,32)]);g.Restore(s);}
    /// <summary>
    /// Back half of a folder; content drawn between this call and FolderFront appears to sit inside
    /// it.
    /// </summary>
    private static void FolderBack(Graphics g,Color c)=>Poly(g,c,[new PointF(6,18),new PointF(6,12),new PointF(24,12),new PointF(29,18),new PointF(55,18),new PointF(55,55),new PointF(6,55)]);
    /// <summary>
    /// ControlPaint.Light gives a tint lighter than the back colour, so the front and back stay
    /// distinct.
    /// </summary>
    private static void FolderFront(Graphics g,Color c){Poly(g,ControlPaint.Light(c,.55f),[new PointF(5,29),new PointF(24,29),new PointF(29,25),new PointF(59,25),new PointF(53,56),new PointF(10,56)]);Line(g,Paper,15,34,48,34,1.6f);}
    /// <summary>
    /// Draws a figure at (x,y), scaled about that point. At scale 1 it spans roughly x -2 to 25 and
    /// y 0 to 41, and scale .62 shrinks that to about 17 by 25.
    /// </summary>
    private static void Person(Graphics g,float x,float y,Color c,float scale=1){var s=g.Save();g.TranslateTransform(x,y);g.ScaleTransform(scale,scale);Round(g,-2,19,27,22,10,c);Ellipse(g,3,0,17,19,C("F4C39E"));Arc(g,Ink,4,0,15,12,190,150,3);g.Restore(s);}
    private static void Shop(Graphics g){Rect(g,7,24,45,31,Paper);Rect(g,13,34,13,21,Blue);Rect(g,34,34,12,12,Pale);Poly(g,Green,[new PointF(6,12),new PointF(51,12),new PointF(57,26),new PointF(2,26)]);for(int i=0;i<4;i++)Rect(g,8+i*12,14,5,12,Paper,false);Line(g,Ink,3,26,56,26);}
    private static void Warehouse(Graphics g,Color c){Poly(g,Pale,[new PointF(6,22),new PointF(28,7),new PointF(51,22),new PointF(51,55),new PointF(6,55)]);Poly(g,c,[new PointF(3,23),new PointF(28,4),new PointF(55,23),new PointF(50,28),new PointF(28,13),new PointF(8,28)]);Rect(g,14,31,26,24,Paper);for(int i=0;i<3;i++)Line(g,c,15,36+i*6,39,36+i*6);}
    /// <summary>
    /// The pale inner polygon leaves a notch from x 17 to 46, down to y 43, that reads as the
    /// tray's opening.
    /// </summary>
    private static void Tray(Graphics g,Color c){Poly(g,c,[new PointF(6,32),new PointF(55,32),new PointF(60,51),new PointF(55,57),new PointF(8,57),new PointF(3,51)]);Poly(g,Pale,[new PointF(6,32),new PointF(17,32),new PointF(20,43),new PointF(42,43),new PointF(46,32),new PointF(55,32),new PointF(60,51),new PointF(3,51)]);}
    private static void Basket(Graphics g){Poly(g,C("F7C76D"),[new PointF(6,32),new PointF(57,32),new PointF(51,57),new PointF(12,57)]);Line(g,Ink,5,32,58,32,3);for(int i=0;i<4;i++)Line(g,Orange,18+i*9,38,18+i*9,50,2);}
    private static void Wallet(Graphics g){Poly(g,Green,[new PointF(11,18),new PointF(41,7),new PointF(47,30),new PointF(12,38)]);Round(g,5,23,51,32,5,C("BC8255"));Round(g,37,32,22,15,3,C("E9B886"));Dot(g,44,39,2,Ink);}
    /// <summary>
    /// Three columns 15 units apart, each with a pale centre groove, stand between the roof and the
    /// base slab.
    /// </summary>
    private static void Bank(Graphics g){Poly(g,Blue,[new PointF(5,20),new PointF(31,5),new PointF(58,20)]);Rect(g,8,22,47,4,Pale);for(int i=0;i<3;i++){Rect(g,13+i*15,27,7,22,Paper);Line(g,Pale,16+i*15,30,16+i*15,47,1.6f);}Round(g,5,49,53,7,1,Blue);}
    /// <summary>
    /// A pentagon tag with a paper hole near its top corner; the shape reaches 3 units left of x.
    /// </summary>
    private static void Tag(Graphics g,float x,float y,Color c){Poly(g,c,[new PointF(x,y+5),new PointF(x+12,y-1),new PointF(x+22,y+9),new PointF(x+9,y+22),new PointF(x-3,y+11)]);Dot(g,x+9,y+5,2,Paper);}
    private static void Shield(Graphics g,float x,float y,Color c){Poly(g,c,[new PointF(x,y+4),new PointF(x+12,y),new PointF(x+24,y+4),new PointF(x+22,y+20),new PointF(x+12,y+28),new PointF(x+2,y+20)]);Line(g,Paper,x+6,y+13,x+11,y+18,2.5f);Line(g,Paper,x+11,y+18,x+19,y+9,2.5f);}
    /// <summary>
    /// The defaults place a full-size envelope at (6,17), and other callers move and scale it; the
    /// flap uses a lighter tint of the colour.
    /// </summary>
    private static void Envelope(Graphics g,Color c,float x=6,float y=17,float scale=1){var s=g.Save();g.TranslateTransform(x,y);g.ScaleTransform(scale,scale);Round(g,0,0,49,34,3,Paper);Poly(g,ControlPaint.Light(c,.6f),[new PointF(0,0),new PointF(49,0),new PointF(25,20)]);Line(g,c,1,32,17,18,1.6f);Line(g,c,48,32,33,18,1.6f);g.Restore(s);}
    /// <summary>
    /// Two ring posts at x 20 and 43 sit above a 3-by-3 grid of pale cells spaced 12 across and 8
    /// down.
    /// </summary>
    private static void Calendar(Graphics g,Color c){Round(g,8,11,47,45,4,Paper);Round(g,8,11,47,13,3,c);for(int i=0;i<2;i++)Line(g,Ink,20+i*23,5,20+i*23,17,4);for(int y=0;y<3;y++)for(int x=0;x<3;x++)Rect(g,16+x*12,30+y*8,6,4,Pale,false);}
    /// <summary>
    /// (x,y) is the centre. The blue 230-degree arc sits 3 units inside the face, and the hands
    /// point up 7 units and to the right.
    /// </summary>
    private static void Clock(Graphics g,float x,float y,float r){Ellipse(g,x-r,y-r,r*2,r*2,Paper);Arc(g,Blue,x-r+3,y-r+3,r*2-6,r*2-6,210,230,2);Line(g,Ink,x,y,x,y-7,2);Line(g,Ink,x,y,x+6,y+3,2);Dot(g,x,y,1.6f,Ink);}
    /// <summary>
    /// Eight rays every 45 degrees run from radius 12 to 16, leaving a gap around the radius-9 disc
    /// drawn last.
    /// </summary>
    private static void Sun(Graphics g,float x,float y){for(int i=0;i<8;i++){double a=i*Math.PI/4;Line(g,Orange,x+(float)Math.Cos(a)*12,y+(float)Math.Sin(a)*12,x+(float)Math.Cos(a)*16,y+(float)Math.Sin(a)*16,2);}Ellipse(g,x-9,y-9,18,18,Gold);}
    /// <summary>
    /// Three bars share a baseline just above the axis at 57 and rise to 35, 24 and 14.
    /// </summary>
    private static void Bars(Graphics g){Line(g,Ink,7,57,59,57,2);Rect(g,11,35,10,21,Blue);Rect(g,27,24,10,32,Teal);Rect(g,43,14,10,42,Gold);}
    /// <summary>
    /// The drawing order builds a cylinder: body, bottom rim, two pale band arcs, then the top
    /// ellipse over everything.
    /// </summary>
    private static void Database(Graphics g){Round(g,11,13,40,39,3,Blue);Ellipse(g,11,44,40,13,Blue);Arc(g,Pale,11,30,40,13,0,180,1.8f);Arc(g,Pale,11,18,40,13,0,180,1.8f);Ellipse(g,11,6,40,15,Pale);}
    private static void Monitor(Graphics g){Round(g,5,8,54,37,4,Ink);Round(g,9,12,46,28,2,Pale);Poly(g,Blue,[new PointF(25,45),new PointF(39,45),new PointF(43,55),new PointF(21,55)]);Line(g,Ink,17,57,47,57,3);}
    /// <summary>
    /// Forty-eight vertices step 7.5 degrees around (32,32). Positions where i%6 is 0 or 5 use
    /// radius 21 and the other four use 27, giving eight teeth, and the paper and pale discs form
    /// the hub. The gear fills the full 64-unit grid, so callers that want it smaller scale it
    /// first.
    /// </summary>
    private static void Gear(Graphics g){var pts=Enumerable.Range(0,48).Select(i=>{double a=i*Math.PI/24;int r=i%6==0||i%6==5?21:27;return new PointF(32+(float)Math.Cos(a)*r,32+(float)Math.Sin(a)*r);}).ToArray();Poly(g,Blue,pts);Ellipse(g,20,20,24,24,Paper);Ellipse(g,27,27,10,10,Pale);}
    /// <summary>
    /// The outer cover comes first, then the paper pages, a spine line down x=32 and three slanted
    /// pale text lines per page.
    /// </summary>
    private static void OpenBook(Graphics g){Poly(g,Blue,[new PointF(5,10),new PointF(23,7),new PointF(32,13),new PointF(41,7),new PointF(59,10),new PointF(59,54),new PointF(41,51),new PointF(32,57),new PointF(23,51),new PointF(5,54)]);Poly(g,Paper,[new PointF(9,12),new PointF(23,10),new PointF(32,16),new PointF(41,10),new PointF(55,12),new PointF(55,49),new PointF(41,46),new PointF(32,52),new PointF(23,46),new PointF(9,49)]);Line(g,Ink,32,16,32,52);for(int i=0;i<3;i++){Line(g,Pale,14,22+i*8,25,23+i*8,2);Line(g,Pale,39,23+i*8,50,22+i*8,2);}}
    /// <summary>
    /// Canonical toolbar names, each with its own case in Draw, compared ordinally so case matters.
    /// The aliases handled by Canonical are not listed, nor are _excel and _printer.
    /// </summary>
    internal static readonly IReadOnlySet<string> Keys=new HashSet<string>(StringComparer.Ordinal)
    {
        "dashboard","ai_chat","purchase","sales","auto_purchase","order_input","partner_transaction_supplier","partner_transaction_store","partner_supplier","partner_store","commission","product_transaction","receipt_issue","delivery_order","customer_order_inbox","purchase_order","po_board","po_vendors","co_links","transaction_statement","tax_invoice","hometax_import","quotation","receivable_payable","pass_report","meat_report","group_buy","expense","card_expense","receipt_archive","bank_transaction","cash_flow","products","standard_item","stock","pos_link","employee_manage","payroll","payroll_annual","payroll_yearend","attendance","leave_manage","contract_archive","pay_tax_docs","severance","withholding","pay_statement","yearend_tax","insurance_report","business_card","statistics","margin_analysis","sale_profit","vat_summary","vat_agg","purchase_sales_summary","price_trend","partner_ranking","daily_closing","ledger","customer_mgmt","data_management","legacy_import","extensions","remote_support","remote_support_lounge","env_settings","help","about","trash","activity_log","telegram_inbox","lease_archive","hygiene_log","meat_trade_ledger","hygiene_edu","meat_management","doc_cabinet","scale_catalog","meat_trace_scan","stock_areas","workshop_stock","delivery_staff","label_setup","label_printer","co_hot","fresh_board","price_center","price_discount"
    };
}
