/*
 * Extracts a serial of the form letter, three digits, hyphen, letter, three digits from a device
 * description.
 */
using System;

namespace Dravario.DAQ.PhotonPix
{
    // Helper algorithms used in PhotonPix library development.
    public class Utils
    {
        public static string ParseSerialNumber(string s)
        {
            if (s.Length < 9) return ""; // cannot be any serial number
            // The first matching window wins and its letters are uppercased, so "abc x123-y456 z"
            // gives "X123-Y456"; no match returns "", which PhotonPix replaces with an XX
            // fallback.
            for (int i = 0; i <= s.Length - 9; i++)
            {
                char c = char.ToUpper(s[i]);
                char c5 = char.ToUpper(s[i + 5]);
                if ('A' <= c && c <= 'Z' && '0' <= s[i + 1] && s[i + 1] <= '9' && '0' <= s[i + 2] && s[i + 2] <= '9'
                    && '0' <= s[i + 3] && s[i + 3] <= '9' && '-' == s[i + 4] && 'A' <= c5 && c5 <= 'Z' && '0' <= s[i + 6]
                    && s[i + 6] <= '9' && '0' <= s[i + 7] && s[i + 7] <= '9' && '0' <= s[i + 8] && s[i + 8] <= '9')
                {
                    var sub = s.ToCharArray(i, 9);
                    sub[0] = c;
                    sub[5] = c5;
                    return new string(sub);
                }
            }
            return "";
        }
    }
}
