/*
 * Translates menu labels into the language whose index S.Lang.Value holds. Build runs once, when
 * the type is first used, and turns the English-first Rows into one lookup dictionary for each
 * non-English entry of Names. It also adds upper-case keys that no row spells out itself. T then
 * picks the dictionary for the current index and looks up the exact text. Index 0, an index
 * outside Names and a null S.Lang all leave the text untouched. To add a language, append it to
 * Names and add a column to every row in the same position.
 */
using System.Collections.Generic;

namespace TorriFen
{
    /// <summary>Menu language (S.Lang indexes Names). English is the text itself; the other
    /// languages translate the tab names and section headers. T hands back any text it has no
    /// entry for, so player names, numbers and untranslated labels pass through unchanged.</summary>
    public static class Lang
    {
        /// <summary>
        /// Every Rows entry follows the order of this array, and its length sets how many
        /// dictionaries Build makes. A row with fewer entries than Names makes Build throw during
        /// type initialisation, and after that every call to T fails.
        /// </summary>
        public static readonly string[] Names = { "English", "Español", "Français", "Deutsch", "Português" };

        // English, then one column per other language in Names order.
        static readonly string[][] Rows =
        {
            // tab names
            new[] { "Home", "Inicio", "Accueil", "Start", "Início" },
            new[] { "Players", "Jugadores", "Joueurs", "Spieler", "Jogadores" },
            new[] { "Nametags", "Etiquetas", "Pseudos", "Namensschilder", "Etiquetas" },
            new[] { "World", "Mundo", "Monde", "Welt", "Mundo" },
            new[] { "Room", "Sala", "Salon", "Raum", "Sala" },
            new[] { "Voice", "Voz", "Voix", "Stimme", "Voz" },
            new[] { "Camera", "Cámara", "Caméra", "Kamera", "Câmera" },
            new[] { "Cosmetics", "Cosméticos", "Cosmétiques", "Kosmetik", "Cosméticos" },
            new[] { "Reports", "Reportes", "Signalements", "Meldungen", "Denúncias" },
            new[] { "Style", "Estilo", "Style", "Stil", "Estilo" },
            new[] { "Modes", "Modos", "Modes", "Modi", "Modos" },
            new[] { "Performance", "Rendimiento", "Performances", "Leistung", "Desempenho" },
            new[] { "Accessibility", "Accesibilidad", "Accessibilité", "Barrierefreiheit", "Acessibilidade" },
            new[] { "Music", "Música", "Musique", "Musik", "Música" },
            new[] { "Alerts", "Alertas", "Alertes", "Hinweise", "Alertas" },
            new[] { "Stats", "Estadísticas", "Statistiques", "Statistik", "Estatísticas" },
            new[] { "Tools", "Herramientas", "Outils", "Werkzeuge", "Ferramentas" },
            new[] { "Trainer", "Entrenador", "Entraîneur", "Training", "Treino" },
            new[] { "Social", "Social", "Social", "Sozial", "Social" },
            new[] { "Awards", "Logros", "Trophées", "Erfolge", "Conquistas" },
            // short tab labels (horizontal layouts)
            new[] { "HOME", "INICIO", "ACCUEIL", "START", "INÍCIO" },
            new[] { "TAGS", "NOMBRES", "PSEUDOS", "NAMEN", "NOMES" },
            new[] { "ITEMS", "OBJETOS", "OBJETS", "ITEMS", "ITENS" },
            new[] { "REPORT", "REPORTE", "SIGNALER", "MELDEN", "DENÚNCIA" },
            new[] { "PERF", "RENDIM.", "PERF", "LEISTUNG", "DESEMP." },
            new[] { "ACCESS", "ACCESO", "ACCÈS", "ZUGANG", "ACESSO" },
            new[] { "STATS", "ESTAD.", "STATS", "STATISTIK", "ESTAT." },
            new[] { "TOOLS", "HERRAM.", "OUTILS", "WERKZEUG", "FERRAM." },
            new[] { "TRAINER", "ENTRENO", "ENTRAÎN.", "TRAINING", "TREINO" },
            // Mods sub-pages
            new[] { "Movement", "Movimiento", "Mouvement", "Bewegung", "Movimento" },
            new[] { "Visual", "Visual", "Visuel", "Optik", "Visual" },
            new[] { "Fun", "Diversión", "Amusant", "Spaß", "Diversão" },
            new[] { "Sandbox", "Sandbox", "Bac à sable", "Sandbox", "Sandbox" },
            // section headers
            new[] { "Flight", "Vuelo", "Vol", "Flug", "Voo" },
            new[] { "Climbing", "Escalada", "Escalade", "Klettern", "Escalada" },
            new[] { "Overpowered", "Superpoderes", "Surpuissant", "Übermächtig", "Superpoderes" },
            new[] { "Look", "Aspecto", "Apparence", "Aussehen", "Aparência" },
            new[] { "Behaviour", "Comportamiento", "Comportement", "Verhalten", "Comportamento" },
            new[] { "Pizzazz", "Efectos", "Effets", "Effekte", "Efeitos" },
            new[] { "Settings", "Ajustes", "Paramètres", "Einstellungen", "Configurações" },
            new[] { "Save", "Guardar", "Enregistrer", "Speichern", "Salvar" },
            new[] { "Help", "Ayuda", "Aide", "Hilfe", "Ajuda" },
            new[] { "Actions", "Acciones", "Actions", "Aktionen", "Ações" },
            new[] { "Color", "Color", "Couleur", "Farbe", "Cor" },
            new[] { "Name", "Nombre", "Nom", "Name", "Nome" },
            new[] { "Session", "Sesión", "Session", "Sitzung", "Sessão" },
            new[] { "This session", "Esta sesión", "Cette session", "Diese Sitzung", "Esta sessão" },
            new[] { "Today", "Hoy", "Aujourd'hui", "Heute", "Hoje" },
            new[] { "Recent", "Recientes", "Récents", "Zuletzt", "Recentes" },
            new[] { "Recent rooms", "Salas recientes", "Salons récents", "Letzte Räume", "Salas recentes" },
            new[] { "Lobby history", "Historial de salas", "Historique des salons", "Lobby-Verlauf", "Histórico de salas" },
            new[] { "Timer", "Temporizador", "Minuteur", "Timer", "Temporizador" },
            new[] { "Stopwatch", "Cronómetro", "Chronomètre", "Stoppuhr", "Cronômetro" },
            new[] { "Watch", "Reloj", "Montre", "Uhr", "Relógio" },
            new[] { "Holo Projector", "Proyector holográfico", "Projecteur holo", "Holo-Projektor", "Projetor holográfico" },
            new[] { "Mirror", "Espejo", "Miroir", "Spiegel", "Espelho" },
            new[] { "Recording", "Grabación", "Enregistrement", "Aufnahme", "Gravação" },
            new[] { "Platform icons", "Iconos de plataforma", "Icônes de plateforme", "Plattform-Symbole", "Ícones de plataforma" },
            new[] { "Show on tag", "Mostrar en la etiqueta", "Afficher sur le pseudo", "Auf dem Schild zeigen", "Mostrar na etiqueta" },
            new[] { "Quick toggles", "Accesos rápidos", "Raccourcis", "Schnellschalter", "Atalhos rápidos" },
            new[] { "Quick panel", "Panel rápido", "Panneau rapide", "Schnellleiste", "Painel rápido" },
            new[] { "Other players", "Otros jugadores", "Autres joueurs", "Andere Spieler", "Outros jogadores" },
            new[] { "Around you", "A tu alrededor", "Autour de vous", "Um dich herum", "Ao seu redor" },
            new[] { "Per player", "Por jugador", "Par joueur", "Pro Spieler", "Por jogador" },
            new[] { "Pick a player", "Elige un jugador", "Choisir un joueur", "Spieler wählen", "Escolha um jogador" },
            new[] { "Who's talking", "Quién habla", "Qui parle", "Wer spricht", "Quem está falando" },
            new[] { "Games", "Juegos", "Jeux", "Spiele", "Jogos" },
            new[] { "Play", "Jugar", "Jouer", "Spielen", "Jogar" },
            new[] { "Reminders", "Recordatorios", "Rappels", "Erinnerungen", "Lembretes" },
            new[] { "Pop-up notifications", "Notificaciones", "Notifications", "Benachrichtigungen", "Notificações" },
            new[] { "Settings profiles", "Perfiles de ajustes", "Profils de paramètres", "Einstellungsprofile", "Perfis de configuração" },
            new[] { "Your notes", "Tus notas", "Vos notes", "Deine Notizen", "Suas notas" },
            new[] { "Your hands", "Tus manos", "Vos mains", "Deine Hände", "Suas mãos" },
            new[] { "Debug", "Depuración", "Débogage", "Debug", "Depuração" },
            new[] { "Detail", "Detalle", "Détail", "Details", "Detalhe" },
            new[] { "Measure", "Medir", "Mesurer", "Messen", "Medir" },
            new[] { "Celebrate", "Celebrar", "Célébrer", "Feiern", "Comemorar" },
        };

        /// <summary>
        /// Static field initialisers run in textual order, so this must stay below Names and Rows;
        /// if it were moved above them, Build would read null arrays. Slot 0 (English) is never
        /// filled, and T returns before it would read it.
        /// </summary>
        static readonly Dictionary<string, string>[] tables = Build();

        /// <summary>One dictionary per language. Each entry is also added in capitals (unless a
        /// row gives that form itself), because several layouts show tab names upper-cased.</summary>
        static Dictionary<string, string>[] Build()
        {
            var t = new Dictionary<string, string>[Names.Length];
            for (int l = 1; l < Names.Length; l++)
            {
                var d = new Dictionary<string, string>();
                // The exact rows go in first, so rows that spell a capital form themselves (HOME,
                // STATS, TOOLS) keep their own short translation. For example, Spanish STATS gives
                // "ESTAD." rather than "ESTADÍSTICAS". If two rows had the same English text, the
                // later one would overwrite the earlier.
                foreach (var r in Rows) d[r[0]] = r[l];
                foreach (var r in Rows)
                {
                    string up = r[0].ToUpperInvariant();
                    // Generated capitals use the invariant culture and keep accents. For example,
                    // German also maps "NAMETAGS" to "NAMENSSCHILDER", and Portuguese maps
                    // "CAMERA" to "CÂMERA".
                    if (!d.ContainsKey(up)) d[up] = r[l].ToUpperInvariant();
                }
                t[l] = d;
            }
            return t;
        }

        /// <summary>
        /// Lookups are exact and case-sensitive: "Reports" and "REPORTS" translate, but "reports"
        /// or "Reports " with a trailing space come back unchanged. Null or empty text is returned
        /// as it is.
        /// </summary>
        public static string T(string s)
        {
            if (string.IsNullOrEmpty(s) || S.Lang == null) return s;
            int l = S.Lang.Value;
            // With five names, only indexes 1 to 4 translate; a stored -1 or 7 returns the text as
            // given instead of throwing.
            if (l <= 0 || l >= tables.Length) return s;
            // Example: with index 2 (Français), "Reports" gives "Signalements", "REPORTS" gives
            // "SIGNALEMENTS" and a player name comes back as it was.
            return tables[l].TryGetValue(s, out var t) ? t : s;
        }
    }
}
