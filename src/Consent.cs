/*
 * Runs a paged, timed consent screen that serves two flows from one set of accessors: the
 * compiled-in documents plus a closing risk page, and a two-page movement notice with its own
 * stored flag. Page is one index shared by both flows, and every accessor switches on IsMoveFlow
 * to choose which arrays it reads. Each page starts a timer in PageAt, and Ready and Progress
 * measure Wait seconds from it. Accept does nothing until that time has passed. It then either
 * moves to the next page, or on the last page writes the stored flags and resets Page and the
 * timer. PageAt starts at -1, so Start (or StartMoveFlow) has to run before any page can become
 * Ready.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace TorriFen
{
    // License terms and consent. The text is compiled in, and the version it
    // describes is Rev, stored in License.TermsRev once accepted, so raising Rev
    // sends everyone through the pages again.
    //
    // IsDocument marks the scrollable documents, as opposed to the closing
    // risk page.
    public static class Consent
    {
        /// <summary>
        /// Seconds each page must stay on screen before Accept will act on it.
        /// </summary>
        public const float Wait = 2f;
        /// <summary>
        /// Index into whichever flow is active; it is only meaningful below Count.
        /// </summary>
        public static int Page;
        /// <summary>
        /// The stored value is compared with less-than, so a stored revision above Rev still counts
        /// as accepted.
        /// </summary>
        public const int Rev = 2;      // TermsRev these terms describe.
        /// <summary>
        /// Set by StartMoveFlow and cleared by Accept on the notice's last page or by
        /// CancelMoveFlow. It is not persisted.
        /// </summary>
        public static bool MoveFlow;   // showing the movement notice, not the terms

        public const string Effective = "Last updated: November 26, 2026";
        /// <summary>
        /// Returned by Note for every page of the terms flow, including both documents.
        /// </summary>
        public const string RiskNote =
            "Using third-party modifications may result in action against your Gorilla Tag account, including temporary or permanent bans. " +
            "By selecting \"I understand\", you confirm that you accept this risk and are solely responsible for how you use the Software.";

        /// <summary>
        /// Vertical offset into a scrollable document; ScrollBy keeps it within 0 to MaxScroll, and
        /// advancing a page resets it to 0.
        /// </summary>
        public static float Scroll;
        /// <summary>
        /// Upper scroll bound, which this class only reads, inside ScrollBy.
        /// </summary>
        public static float MaxScroll;
        /// <summary>
        /// Reflection handles for the poller's stick fields, cached after the first successful
        /// lookup. A lookup that returns null is retried on the next call.
        /// </summary>
        static FieldInfo lStick;
        static FieldInfo rStick;

        /// <summary>
        /// A negative value means no page timer is running, so Ready is false and Progress is 0.
        /// </summary>
        public static float PageAt = -1f;

        // The movement notice is its own consent flow, separate from the terms,
        // shown once and remembered in S.MoveWarned.
        public static readonly string[] MoveTitles = { "Mods", "Lobby Restrictions" };
        /// <summary>
        /// Indexed by Page alongside MoveTitles, so it must have at least as many entries as
        /// MoveTitles, which sets Count.
        /// </summary>
        public static readonly string[] MoveHeadlines =
        {
            "We are NOT responsible for any bans caused by mods.",
            "Movement and sandbox mods only work in private and modded lobbies.",
        };
        /// <summary>
        /// Indexed the same way as MoveHeadlines, so it follows the same length rule against
        /// MoveTitles.
        /// </summary>
        public static readonly string[] MoveNotes =
        {
            "Mods change how your game looks, sounds and moves for you. Even in private and modded lobbies, Gorilla Tag's anti-cheat may flag unusual movement. You use them entirely at your own risk.",
            "Visual, fun and tool mods are only visible to you and work anywhere. Movement and sandbox mods turn off automatically in public lobbies and never affect other players. Don't try to get around this restriction.",
        };

        /// <summary>
        /// While the terms are still owed, the notice stays hidden even if MoveFlow is set. Once
        /// the terms are accepted, the same flag switches every accessor over to the notice.
        /// </summary>
        public static bool IsMoveFlow => MoveFlow && !LaunchNeeded;
        public static void StartMoveFlow()
        {
            // Does nothing once the notice has been acknowledged, or if it is already in progress,
            // so repeated calls never reset a running timer.
            if (S.MoveWarned.Value || MoveFlow) return;
            MoveFlow = true;
            // While the terms are still showing, their page and timer are left alone; the notice
            // follows once the terms are accepted.
            if (!LaunchNeeded)
            {
                // The terms are already done here, so the notice starts at its first page with its
                // timer running right away.
                Page = 0;
                PageAt = Time.unscaledTime;
            }
            // The menu is refreshed in both cases, because Needed now reads true even when the
            // terms were already accepted.
            ElvomexMenu.Refresh();
        }

        // Backing away puts the tab back.
        public static void CancelMoveFlow()
        {
            // Clearing the flag makes Needed fall back to LaunchNeeded. MoveWarned stays unset, so
            // a later StartMoveFlow starts the notice again from page 0 with no timer.
            MoveFlow = false;
            Page = 0;
            PageAt = -1f;
            ElvomexMenu.SetTab(0);
        }

        /// <summary>
        /// Example: terms accepted but stored revision 1 while Rev is 2 gives true, so the terms
        /// pages show again.
        /// </summary>
        public static bool LaunchNeeded =>
            !S.TermsAccepted.Value || License.TermsRev.Value < Rev;
        /// <summary>
        /// Stays true while either flow is pending, including a notice queued behind the terms.
        /// </summary>
        public static bool Needed => LaunchNeeded || MoveFlow;
        /// <summary>
        /// With the arrays as written, this is 2 for the notice and 3 for the terms.
        /// </summary>
        public static int Count =>
            IsMoveFlow ? MoveTitles.Length : Titles.Length;

        public static string TitleAt(int pg) => IsMoveFlow ? MoveTitles[pg] : Titles[pg];
        /// <summary>
        /// Only the terms flow has documents: with three titles, pages 0 and 1 qualify and the
        /// final risk page does not.
        /// </summary>
        public static bool IsDocument(int pg) =>
            !IsMoveFlow && pg < Titles.Length - 1;
        /// <summary>
        /// In the terms flow this returns the whole page text from Bodies, not a short headline.
        /// </summary>
        public static string Headline(int pg) => IsMoveFlow ? MoveHeadlines[pg] : Bodies[pg];
        public static string Note(int pg) => IsMoveFlow ? MoveNotes[pg] : RiskNote;

        /// <summary>
        /// Example: PageAt 10 with Wait 2 becomes Ready at time 12 or later.
        /// </summary>
        public static bool Ready => PageAt >= 0f && Time.unscaledTime - PageAt >= Wait;
        /// <summary>
        /// Linear from 0 to 1 over Wait seconds. With PageAt 10, time 11 gives 0.5 and time 13 is
        /// clamped to 1.
        /// </summary>
        public static float Progress =>
            PageAt < 0f ? 0f : Mathf.Clamp01((Time.unscaledTime - PageAt) / Wait);

        /// <summary>
        /// Example: Scroll 50, MaxScroll 60 and px 30 gives 60; a negative px can never take it
        /// below 0.
        /// </summary>
        public static void ScrollBy(float px) => Scroll = Mathf.Clamp(Scroll + px, 0f, MaxScroll);

        /// <summary>
        /// The thumbsticks' vertical axis, up positive: whichever stick is pushed further wins.
        /// Any failure, or no controller poller, reads as a centred stick (0).
        /// </summary>
        public static float Stick()
        {
            // With no poller instance there is nothing to read, so the result is a centred 0.
            ControllerInputPoller p = ControllerInputPoller.instance;
            if (p == null) return 0f;
            try
            {
                // The fields are found by name on the poller's runtime type. If a field is
                // missing, that stick reads as 0.
                if (lStick == null) lStick = p.GetType().GetField("leftControllerPrimary2DAxis");
                if (rStick == null) rStick = p.GetType().GetField("rightControllerPrimary2DAxis");
                // The cast assumes the field holds a Vector2. Any other type throws and is caught
                // below as 0.
                float l = lStick != null ? ((Vector2)lStick.GetValue(p)).y : 0f;
                float r = rStick != null ? ((Vector2)rStick.GetValue(p)).y : 0f;
                // Example: left -0.3 and right 0.8 gives 0.8. On equal magnitudes the left stick
                // is returned.
                return Mathf.Abs(l) >= Mathf.Abs(r) ? l : r;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Starts the current page's timer only if none is running. Calling this every frame
        /// therefore does not keep pushing Ready back.
        /// </summary>
        public static void Start()
        {
            if (PageAt < 0f) PageAt = Time.unscaledTime;
        }

        public static bool Accept()
        {
            // Returning false tells the caller the press was ignored because the page has not been
            // shown for Wait seconds yet.
            if (!Ready) return false;
            // Any page before the last one just advances, restarting the timer and scroll, and
            // writes nothing to storage.
            if (Page < Count - 1)
            {
                Page++;
                PageAt = Time.unscaledTime;
                Scroll = 0f;
                return true;
            }
            // The last page of the active flow decides which stored flags are written. While the
            // terms are owed, IsMoveFlow is false even if a notice is queued, so the terms branch
            // runs first.
            if (IsMoveFlow)
            {
                // Remembers the notice so StartMoveFlow will not show it again.
                S.MoveWarned.Value = true;
                MoveFlow = false;
            }
            else
            {
                // Both the acceptance flag and the revision are needed, since LaunchNeeded checks
                // each of them.
                S.TermsAccepted.Value = true;
                License.TermsRev.Value = Rev;
                // Date of acceptance from the local clock, as year-month-day text.
                S.TermsAcceptedOn.Value = DateTime.Now.ToString("yyyy-MM-dd");
            }
            // Page returns to 0 and the timer stops. If a notice was queued behind the terms,
            // IsMoveFlow now turns true and its first page waits for Start.
            Page = 0;
            PageAt = -1f;
            return true;
        }

        /// <summary>
        /// The last title is the risk page, which IsDocument treats as not scrollable. Count in the
        /// terms flow is this array's length.
        /// </summary>
        public static readonly string[] Titles = { "Terms of Service", "Privacy Policy", "Risk Acknowledgment" };

        /// <summary>
        /// Indexed by Page alongside Titles through Headline, so its order and length must match
        /// Titles.
        /// </summary>
        public static readonly string[] Bodies =
        {
            "<b>1. Acceptance of Terms</b>\nThese Terms of Service (\"Terms\") form a binding agreement between you and the developer of Elvomex's Utility Menu (\"Developer\", \"we\", \"us\"). By downloading, installing, opening, or otherwise using Elvomex's Utility Menu or Elvomex Cam (together, the \"Software\"), you agree to be bound by these Terms and by our Privacy Policy.\nIf you do not agree to these Terms, do not use the Software and delete all of its files.\n\n<b>2. Description of the Software</b>\nThe Software is an unofficial, client-side modification for the PC version of Gorilla Tag. It changes the game's interface on your device and provides personal tools such as themes, nametags, statistics, accessibility options, and recording features.\nOptional mods are local to your device. Visual, fun, and tool mods are visible only to you. Movement and sandbox mods (such as flight, platforms, speed adjustments, and spawned objects) affect only your own game, work only outside of rooms, in private rooms, and in rooms using a modded game mode, and are automatically disabled in public rooms.\nThe Software is sold as a one-time purchase at modshop.example. Payments are processed by Stripe. A purchase gives you a personal license key that activates the Software on up to two of your own computers, and includes future updates for as long as the Developer chooses to provide them. If a payment is refunded or reversed, its key is deactivated.\nFeatures may be added, changed, or removed at any time, and game updates may cause features to stop working without notice.\n\n<b>3. Eligibility</b>\nYou must meet the minimum age required to play Gorilla Tag in your country. If you are under the age of majority where you live, you may use the Software only with the permission of a parent or legal guardian, who agrees to these Terms on your behalf.\n\n<b>4. License</b>\nSubject to these Terms, the Developer grants you a limited, personal, non-exclusive, non-transferable, revocable license to install and use the Software for your own non-commercial use, activated with a key you obtained from the Developer.\n\n<b>5. Restrictions</b>\nYou agree not to, and not to allow others to:\n<indent=1em>(a) sell, rent, sublicense, or otherwise commercially exploit the Software;</indent>\n<indent=1em>(b) represent the Software, or any part of it, as your own work;</indent>\n<indent=1em>(c) modify the Software to add cheats, malicious code, or features that harm other players, and distribute that version;</indent>\n<indent=1em>(d) remove or alter these Terms, the Privacy Policy, or any notices included in the Software;</indent>\n<indent=1em>(e) share, sell, or publish your license key, or bypass, disable, or tamper with the key check.</indent>\n\n<b>6. Acceptable Use</b>\nYou agree not to use the Software, or any modified version of it, to:\n<indent=1em>(a) cheat or gain an unfair advantage over other players;</indent>\n<indent=1em>(b) harass, threaten, bully, stalk, impersonate, or target any person;</indent>\n<indent=1em>(c) disrupt, lag, crash, or interfere with other players, rooms, or servers;</indent>\n<indent=1em>(d) submit false, abusive, or coordinated reports;</indent>\n<indent=1em>(e) circumvent bans, anti-cheat systems, or other security measures;</indent>\n<indent=1em>(f) bypass or attempt to bypass the restriction that limits movement and sandbox mods to private and modded rooms; or</indent>\n<indent=1em>(g) violate any applicable law or the rights of others.</indent>\n\n<b>7. Third-Party Games and Services</b>\nGorilla Tag is owned and operated by Another Axiom. The Software is not made by, affiliated with, endorsed by, or sponsored by Another Axiom, Meta, Valve, Photon, PlayFab, or any other third party. All trademarks belong to their respective owners.\nYour use of Gorilla Tag and related services remains governed by their own terms, policies, and codes of conduct. You are solely responsible for complying with them, including any rules about where and how modifications may be used.\n\n<b>8. In-Game Actions</b>\nReports, mutes, and Gorilla Computer settings made through the Software are submitted through the game's own systems, exactly as if you performed them in the game. You are solely responsible for every action you take, and you agree to report only genuine violations.\n\n<b>9. Account Risk and Enforcement</b>\nUsing any third-party modification, including the Software, may result in warnings, suspensions, permanent bans, or other enforcement action against your account. You use the Software entirely at your own risk.\nThe Developer does not guarantee that the Software is permitted, compatible, or undetectable, and cannot appeal, reverse, or compensate for any enforcement action, or restore any account, progress, cosmetic, or purchase.\n\n<b>10. Recordings and User Content</b>\nYou are responsible for any screenshots, recordings, streams, images, audio, or other files you create or add while using the Software. You must comply with applicable laws, platform rules, and any consent requirements that apply where you live, and you must not use such content to harass or embarrass others.\n\n<b>11. Intellectual Property</b>\nThe Software, including its code, design, and content, is owned by the Developer and protected by applicable intellectual property laws. Except for the license granted in Section 4, no rights are transferred to you.\n\n<b>12. Disclaimer of Warranties</b>\nTHE SOFTWARE IS PROVIDED \"AS IS\" AND \"AS AVAILABLE\", WITHOUT WARRANTIES OF ANY KIND, WHETHER EXPRESS OR IMPLIED, INCLUDING ANY WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, NON-INFRINGEMENT, ACCURACY, OR UNINTERRUPTED OR ERROR-FREE OPERATION.\n\n<b>13. Limitation of Liability</b>\nTO THE FULLEST EXTENT PERMITTED BY LAW, THE DEVELOPER SHALL NOT BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, CONSEQUENTIAL, OR PUNITIVE DAMAGES, OR FOR ANY LOSS ARISING FROM YOUR USE OF OR INABILITY TO USE THE SOFTWARE, INCLUDING ACCOUNT BANS OR SUSPENSIONS, LOSS OF PROGRESS, COSMETICS, PURCHASES, OR DATA, DEVICE OR PERFORMANCE ISSUES, AND DISPUTES WITH OTHER PLAYERS.\n\n<b>14. Indemnification</b>\nYou agree to indemnify and hold harmless the Developer from any claims, damages, losses, or expenses arising from your use of the Software, your content, or your violation of these Terms or of any third party's terms or rights.\n\n<b>15. Termination</b>\nYou may stop using the Software at any time by deleting its files. Your license ends automatically if you violate these Terms, and the Developer may deactivate your key. Sections 9 through 16 survive termination.\n\n<b>16. Changes, Severability, and Entire Agreement</b>\nWe may update these Terms with new versions of the Software. Continued use after an update constitutes acceptance of the revised Terms. If any provision is found unenforceable, the remaining provisions remain in full effect. These Terms and the Privacy Policy are the entire agreement between you and the Developer regarding the Software.\n\n<b>17. Contact</b>\nQuestions about these Terms can be sent through our Discord server: discord.gg/example",

            "<b>1. Introduction</b>\nThis Privacy Policy explains what information Elvomex's Utility Menu and Elvomex Cam (the \"Software\") handle, where it is stored, and the choices you have. It applies only to the Software, not to Gorilla Tag or any other third-party service.\n\n<b>2. Information We Collect</b>\nThe Developer does not sell or rent your personal information. The Software contains no analytics, advertising, telemetry, or tracking.\n<b>License check.</b> When you activate the Software and each time it starts, it sends three things to modshop.example: your license key, a one-way hashed identifier of your computer (it cannot be turned back into your hardware details), and the Software's version number. These are used only to confirm the key is valid and to limit it to two computers. The Software also downloads the list of known mod codes from modshop.example; that download sends nothing about you.\n<b>Purchases.</b> If you buy at modshop.example, Stripe processes the payment. The Developer receives your email address and order details from Stripe, never your full card details. Your email is used only to find your key if you lose it and to handle refunds.\n\n<b>3. Information Stored on Your Device</b>\nTo provide its features, the Software stores files locally on your computer, primarily in the BepInEx\\config folder. This may include:\n<indent=1em>(a) settings, themes, layouts, and profiles;</indent>\n<indent=1em>(b) statistics, playtime, achievements, records, and waypoints;</indent>\n<indent=1em>(c) notes you write about players, your friends list, recently seen players, and lobby history;</indent>\n<indent=1em>(d) color and name presets;</indent>\n<indent=1em>(e) icons, wallpapers, music, and sounds you add; and</indent>\n<indent=1em>(f) screenshots and recordings you create (Elvomex Cam recordings are saved to Videos\\Elvomex Cam).</indent>\nNone of this information is uploaded by the Software.\n\n<b>4. Information from Gorilla Tag</b>\nSome features read information that Gorilla Tag already shares with everyone in your room, such as player names, colors, cosmetics, platform indicators, player identifiers, room codes, and player counts. This information is processed on your device. Where a feature needs to remember people (for example, notes, friends, or history), it is saved locally as described in Section 3.\n\n<b>5. Third-Party Services</b>\nThe Software interacts with services provided by Gorilla Tag and its partners, including Photon (room information), PlayFab (account information such as account age), and the game's own reporting, muting, and settings systems. Information handled by these services is governed by Gorilla Tag's privacy policy and the policies of those providers, not by this policy.\nElvomex Cam's optional OBS integration communicates only with OBS running on your own computer.\n\n<b>6. Microphone and Audio</b>\nThe Software never changes, mutes or records your microphone; it only shows the mic status the game reports. Elvomex Cam's built-in recorder captures game audio only, not your microphone, and saves recordings on your computer.\n\n<b>7. How Information Is Used</b>\nLocally stored information is used solely to operate the Software's features on your device, such as remembering your preferences and displaying your statistics.\n\n<b>8. Data Sharing and Disclosure</b>\nWe do not share or disclose the information described in Section 2, except with Stripe and Cloudflare as needed to process payments and run the license server, or when required by law. Any content you choose to share yourself, such as screenshots or recordings, is shared at your discretion.\n\n<b>9. Data Retention and Deletion</b>\nYour license record (key, hashed computer identifiers, email, and order details) is kept for as long as the key is active. You can ask through our Discord server for it to be deleted, which deactivates the key. Local files remain on your computer until you delete them. You can remove all information stored by the Software at any time by deleting its files in BepInEx\\config, along with any screenshots or recordings you have created.\n\n<b>10. Your Choices</b>\nYou may turn individual features off at any time in the Software's settings, and you may stop using the Software entirely by deleting its files.\n\n<b>11. Children's Privacy</b>\nThe Software does not knowingly collect information from children beyond the license check in Section 2. Purchases must be made by an adult or with a parent or guardian's permission. Users must follow Gorilla Tag's age requirements.\n\n<b>12. Data Security</b>\nLocally stored files are saved as standard files on your computer and are accessible to anyone with access to your device. You are responsible for keeping your device secure.\n\n<b>13. Changes to This Policy</b>\nWe may update this Privacy Policy with new versions of the Software. The \"Last updated\" date above shows when it was last revised.\n\n<b>14. Contact Us</b>\nQuestions about this Privacy Policy can be sent through our Discord server: discord.gg/example",

            "We are NOT responsible for any bans caused by this menu."
        };
    }
}
