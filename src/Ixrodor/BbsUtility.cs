/*
 * Decides whether a post body looks like ASCII art by trimming blank lines at each end (each side
 * stops at the middle), sampling the three lines around the middle of what remains, and checking
 * what share of their characters are drawing symbols.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor
{
    public static class BbsUtility
    {
        /// <summary>
        /// Set of characters counted as art strokes; Distinct runs first because ToDictionary
        /// throws on a repeated key.
        /// </summary>
        private static readonly Dictionary<char, char> UsefulArtChars = "　\t \"\\#$%&'()-=~|^{}[]`*@:;_/><.,─│┌┐┘└├┬┤┴┼━┃┏┓┛┗┣┳┫┻╋┠┯┨┷┿┝┰┥┸╂＿_￣-|∥［］「」=＝二≡三＼丶ヽヾゝゞ（(巛<＜《へヘﾍミﾐ／/丿ノﾉソｿ）)>＞》〆⊿彡∠∧∨□■◇◆△▲▽▼○●☆★◎↑→←↓＋－±×÷＝≠≡≒＜＞≦≧≪≫∞∽∝√∠⊥⌒∂∫∬∴∵∧∨￢⇒⇔∀∃♂♀∈∋⊆⊇⊂⊃∪∩∇＃＆＊＠§※〒〓◯♯♭♪†‡¶￥＄℃￠￡％Å‰°′″αβγδεζηθικλμνξοπρστυφχψωΑΒΓΔΕΖΗΘΙΚΛΜΝΞΟΠΡΣΤΥΦΧΨΩイ彳匚亠工エｴ斤廿个┬〒┴ΠΤ口∞∽∝∩∪Uuυιθσρδбъ0Ц庁丁了ＴT凵tアｱ∂6６".ToCharArray().Distinct().ToDictionary(c => c, c => c);

        public static bool IsAsciiArt(string[] body)
        {
            var top = 0;
            var bottom = body.Length / 2;
            var end = body.Length - 1;

            while (top < bottom && body[top].IsBlank()) top++;
            while (end >= bottom && body[end].IsBlank()) end--;

            var numlines = end - top + 1;
            if (numlines < 4)
                return false;

            var mid = (end + top) / 2;
            var z1 = mid - 1;
            var z2 = mid + 1;

            var sum = 0;
            var weightsum = 0;
            for (var i = z1; i <= z2; i++)
            {
                var line = body[i];
                sum += line.Length;
                for (var j = 0; j < line.Length; j++)
                    if (UsefulArtChars.ContainsKey(line[j]))
                        weightsum++;
            }

            if (sum < 24)
                return false;

            // Example: 30 sampled characters with 18 matches gives 60 and passes, while 17 matches
            // gives 56 and fails.
            return (100 * weightsum / sum) >= 60;
        }
    }
}
