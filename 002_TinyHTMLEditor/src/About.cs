/*
 * Builds a standalone HTML card page that shows a caller-supplied subtitle above a fixed footer,
 * with a floating button in the top-right corner. The button posts a fixed token through the
 * WebView2 message channel, and Form1's message handler matches that token to open a web page in
 * the default browser. The button label is localized through Lang before the button markup is
 * spliced into the page.
 */
using System;
using System.Windows.Forms;

internal class About {
    public static string SimplePage(string subtitle) {
        // This raw string has no interpolation, so the double-brace text is a literal placeholder
        // that the Replace below swaps for the localized label. The onclick token must match the
        // string that Form1.OnWebMessage compares against exactly.
        string coffeeBtn = """

            <div id='coffeeBtn' onclick="sendToHost('__postaw|kawe__')">
                ☕ {{Buy me a coffee?|Postaw mi kawę}} ☕
            </div>
            <script>

            function sendToHost(value) {
                window.chrome.webview.postMessage(value);
            }

            </script>
            """;
        // The search text must match the placeholder character for character, or the placeholder
        // stays visible in the page.
        coffeeBtn = coffeeBtn.Replace("{{Buy me a coffee?|Postaw mi kawę}}", Lang.t("Buy me a coffee?", "Postaw mi kawę"));
        // With $$, single braces in the CSS stay literal and only {{subtitle}} and {{coffeeBtn}}
        // are interpolated. The subtitle is inserted unescaped, so callers pass HTML, as Form1
        // does with an h1 heading.
        return $$"""

            <!DOCTYPE html>
            <html lang='pl'>
            <head>
            <meta charset='UTF-8'>
            <title>VALDATIA</title>

            <style>
            #coffeeBtn {      position: fixed;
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
            }
            body {
                margin: 0;
                background: #2f2f2f;
                font-family: Segoe UI, Arial;
                display: flex;
                align-items: center;
                justify-content: center;
                height: 100vh;
                color: #222;
            }

            .card {
                background: #e9f7ff;
                padding: 18px 26px;
                border-radius: 10px;
                box-shadow: 0 6px 20px rgba(0,0,0,0.6);
                text-align: center;
                min-width: 280px;
            }

            .title {
                font-size: 20px;
                font-weight: 600;
                margin-bottom: 8px;
            }

            .subtitle {
                font-size: 14px;
                margin-bottom: 12px;
                color: #333;
            }

            .footer {
                font-size: 12px;
                margin-top: 14px;
                color: #444;
            }

            a {
                color: #0078d7;
                text-decoration: none;
            }
            </style>
            </head>

            <body>
                <div class='card'>
                    <div class='title'>🖧 VALDATIA</div>
                    <div class='subtitle'>{{subtitle}}</div>

                    <div class='footer'>
                        VALDATIA inż. Jan Przykładowy<br>
                        <a href='https://valdatia.example'>valdatia.example</a>
                    </div>
                </div>{{coffeeBtn}}
            </body>
            </html>
            """;
    }
}
