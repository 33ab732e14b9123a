/*
 * Builds a complete standalone HTML page as one string. The page shows a centred card with the
 * given subtitle and a fixed corner button. Clicking the button posts a fixed marker string to the
 * hosting WebView2 through window.chrome.webview.postMessage. The button caption comes from
 * Lang.t, so Lang.Load should run first or the caption stays in English.
 */
using System.Windows.Forms;

class About
{
    public static string SimplePage(string subtitle)
    {
        // The page script only posts the marker; any action on it happens in the host.
        string coffee = @"
<div id='coffeeBtn' onclick=""sendToHost('__postaw|kawe__')"">
    ☕ " + Lang.t("Buy me a coffee?", "Postaw mi kawę") + @" ☕
</div>
<script>

function sendToHost(value) {
    window.chrome.webview.postMessage(value);
}

</script>";
        // Braces are doubled because this is an interpolated string, so the CSS blocks stay
        // literal. The subtitle and coffee values are inserted into the markup unchanged.
        return $@"
<!DOCTYPE html>
<html lang='pl'>
<head>
<meta charset='UTF-8'>
<title>VALDATIA</title>

<style>
#coffeeBtn {{      position: fixed;
    top: 5px;
    right: 8px;
    z-index: 9999;
    padding: 5px 9px;
    font-size: 12px;
    color: #f9f9f9;
    background: #3fe4397a;
    border-radius: 8px;
    cursor: pointer;
    user-select: none;
    backdrop-filter: blur(6px);
    transition: all 0.15s ease;
    box-shadow: 0 0 5px 2px rgba(110, 110, 110, 0.3);
    border: 1px solid #00000070;
}}
body {{
    margin: 0;
    background: #2f2f2f;
    font-family: Segoe UI, Arial;
    display: flex;
    align-items: center;
    justify-content: center;
    height: 100vh;
    color: #222;
}}

.card {{
    background: #e9f7ff;
    padding: 18px 26px;
    border-radius: 10px;
    box-shadow: 0 6px 20px rgba(0,0,0,0.6);
    text-align: center;
    min-width: 280px;
}}

.title {{
    font-size: 20px;
    font-weight: 600;
    margin-bottom: 8px;
}}

.subtitle {{
    font-size: 14px;
    margin-bottom: 12px;
    color: #333;
}}

.footer {{
    font-size: 12px;
    margin-top: 14px;
    color: #444;
}}

a {{
    color: #0078d7;
    text-decoration: none;
}}
</style>
</head>

<body>
    <div class='card'>
        <div class='title'>🖧 VALDATIA</div>
        <div class='subtitle'>{subtitle}</div>

        <div class='footer'>
            VALDATIA inż. Jan Nowicki<br>
            <a href='https://valdatia.example'>valdatia.example</a>
        </div>
    </div>{coffee}
</body>
</html>";
    }
}
