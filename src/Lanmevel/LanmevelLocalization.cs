/*
 * Supplies translated UI text for a fixed set of text keys, choosing a per-language table from the
 * locale that is currently selected in Unity's localization settings. Get reads the selected
 * locale code and maps it to a table. ResolveTable does the mapping, first by exact code, then by
 * base language, then through a few special cases for Chinese, Spanish and Portuguese. Get caches
 * the chosen table together with the code it was resolved for, so the mapping runs again only when
 * the code changes or InvalidateCache clears the cache. A key that is missing or empty in the
 * chosen table falls back to English, and then to the enum member's name. Format builds on Get
 * with composite formatting and returns the unfilled template when formatting fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;

namespace Lanmevel
{
    /// <summary>
    /// The class is static, so the tables and the one-entry cache below are shared by every caller
    /// in the process. Nothing here is created per caller or per locale change; only the two cache
    /// fields are ever reassigned.
    /// </summary>
    internal static class LanmevelLocalization
    {
        /// <summary>
        /// Holds every key. It serves as both the "en" table and the per-key fallback for all
        /// others, so a new LanmevelTextKey member should get its entry here. Placeholders are
        /// positional: each translation must use the same indices as this table for that key, such
        /// as {0} to {2} in JoiningAttempt. The text around them may be reordered, as the Korean
        /// HoleProgress is.
        /// </summary>
        private static readonly Dictionary<LanmevelTextKey, string> English = new Dictionary<LanmevelTextKey, string>
        {
            { LanmevelTextKey.Lanmevel, "Lanmevel" },
            { LanmevelTextKey.FindNewMatch, "Find new match" },
            { LanmevelTextKey.Searching, "Searching for a lobby..." },
            { LanmevelTextKey.MeasuringLatency, "Measuring latency..." },
            { LanmevelTextKey.Joining, "Joining \"{0}\"..." },
            { LanmevelTextKey.JoiningAttempt, "Joining \"{0}\" ({1}/{2})..." },
            { LanmevelTextKey.PlayersCount, "{0}/{1} players" },
            { LanmevelTextKey.NoLobbiesFound, "No available public lobbies found." },
            { LanmevelTextKey.NoLobbiesMatchedFilters, "No public lobbies matched your Lanmevel filters ({0} filtered out)." },
            { LanmevelTextKey.CouldNotJoin, "Could not join an available lobby." },
            { LanmevelTextKey.SearchError, "Lanmevel encountered an error while searching for a lobby." },
            { LanmevelTextKey.BrowseLobbies, "Browse Lobbies" },
            { LanmevelTextKey.HostGame, "Host Game" },
            { LanmevelTextKey.FindNow, "Find Now" },
            { LanmevelTextKey.StayInLobby, "Stay in Lobby" },
            { LanmevelTextKey.MatchEndedCountdown, "Match ended. Finding a new lobby in {0}s..." },
            { LanmevelTextKey.LobbyClosedCountdown, "Host closed the lobby. Finding a new lobby in {0}s..." },
            { LanmevelTextKey.TimedOutCountdown, "Connection to host timed out. Finding a new lobby in {0}s..." },
            { LanmevelTextKey.RulesClassic, "Classic" },
            { LanmevelTextKey.RulesProGolf, "Pro Golf" },
            { LanmevelTextKey.RulesCustom, "Custom" },
            { LanmevelTextKey.HoleProgress, "Hole {0}/{1}" },
            { LanmevelTextKey.DrivingRange, "Driving Range" }
        };

        /// <summary>
        /// Maps a locale code to its table. The keys are compared with case-insensitive ordinal
        /// comparison, so "ZH-cn" finds "zh-CN". Only "en" shares its dictionary instance with
        /// English; every other table is built inline. ResolveTable indexes "zh-CN", "zh-TW",
        /// "es-ES" and "pt-BR" directly, so renaming or removing any of those keys makes the
        /// indexer throw KeyNotFoundException for the locales routed to it. There is no plain "zh",
        /// "es" or "pt" key, so those base codes reach a table only through the special cases. A
        /// table may leave keys out, because Get falls back to English for each missing key.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<LanmevelTextKey, string>> Tables = new Dictionary<string, Dictionary<LanmevelTextKey, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "en", English },
            { "zh-CN", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "快速匹配" },
                    { LanmevelTextKey.FindNewMatch, "寻找新对局" },
                    { LanmevelTextKey.Searching, "正在搜索大厅..." },
                    { LanmevelTextKey.MeasuringLatency, "正在测量延迟..." },
                    { LanmevelTextKey.Joining, "正在加入“{0}”..." },
                    { LanmevelTextKey.JoiningAttempt, "正在加入“{0}” ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1}名玩家" },
                    { LanmevelTextKey.NoLobbiesFound, "未找到可用的公开大厅。" },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "没有符合筛选条件的公开大厅（已过滤 {0} 个）。" },
                    { LanmevelTextKey.CouldNotJoin, "无法加入可用的大厅。" },
                    { LanmevelTextKey.SearchError, "快速匹配在搜索大厅时出错。" },
                    { LanmevelTextKey.BrowseLobbies, "浏览大厅" },
                    { LanmevelTextKey.HostGame, "创建房间" },
                    { LanmevelTextKey.FindNow, "立即寻找" },
                    { LanmevelTextKey.StayInLobby, "留在大厅" },
                    { LanmevelTextKey.MatchEndedCountdown, "比赛已结束。{0}秒后寻找新大厅..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "房主关闭了大厅。{0}秒后寻找新大厅..." },
                    { LanmevelTextKey.TimedOutCountdown, "与房主的连接超时。{0}秒后寻找新大厅..." },
                    { LanmevelTextKey.RulesClassic, "经典" },
                    { LanmevelTextKey.RulesProGolf, "职业高尔夫" },
                    { LanmevelTextKey.RulesCustom, "自定义" },
                    { LanmevelTextKey.HoleProgress, "第{0}/{1}洞" },
                    { LanmevelTextKey.DrivingRange, "练习场" }
                }
            },
            { "zh-TW", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "快速配對" },
                    { LanmevelTextKey.FindNewMatch, "尋找新對戰" },
                    { LanmevelTextKey.Searching, "正在搜尋大廳..." },
                    { LanmevelTextKey.MeasuringLatency, "正在測量延遲..." },
                    { LanmevelTextKey.Joining, "正在加入「{0}」..." },
                    { LanmevelTextKey.JoiningAttempt, "正在加入「{0}」 ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1}名玩家" },
                    { LanmevelTextKey.NoLobbiesFound, "找不到可用的公開大廳。" },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "沒有符合篩選條件的公開大廳（已過濾 {0} 個）。" },
                    { LanmevelTextKey.CouldNotJoin, "無法加入可用的大廳。" },
                    { LanmevelTextKey.SearchError, "快速配對在搜尋大廳時發生錯誤。" },
                    { LanmevelTextKey.BrowseLobbies, "瀏覽大廳" },
                    { LanmevelTextKey.HostGame, "建立房間" },
                    { LanmevelTextKey.FindNow, "立即尋找" },
                    { LanmevelTextKey.StayInLobby, "留在大廳" },
                    { LanmevelTextKey.MatchEndedCountdown, "比賽已結束。{0}秒後尋找新大廳..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "房主已關閉大廳。{0}秒後尋找新大廳..." },
                    { LanmevelTextKey.TimedOutCountdown, "與房主的連線逾時。{0}秒後尋找新大廳..." },
                    { LanmevelTextKey.RulesClassic, "經典" },
                    { LanmevelTextKey.RulesProGolf, "職業高爾夫" },
                    { LanmevelTextKey.RulesCustom, "自訂" },
                    { LanmevelTextKey.HoleProgress, "第{0}/{1}洞" },
                    { LanmevelTextKey.DrivingRange, "練習場" }
                }
            },
            { "fr", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Partie rapide" },
                    { LanmevelTextKey.FindNewMatch, "Trouver une partie" },
                    { LanmevelTextKey.Searching, "Recherche d'un salon..." },
                    { LanmevelTextKey.MeasuringLatency, "Mesure de la latence..." },
                    { LanmevelTextKey.Joining, "Connexion à « {0} »..." },
                    { LanmevelTextKey.JoiningAttempt, "Connexion à « {0} » ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} joueurs" },
                    { LanmevelTextKey.NoLobbiesFound, "Aucun salon public disponible trouvé." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Aucun salon public ne correspond à vos filtres ({0} exclus)." },
                    { LanmevelTextKey.CouldNotJoin, "Impossible de rejoindre un salon disponible." },
                    { LanmevelTextKey.SearchError, "Une erreur est survenue lors de la recherche d'un salon." },
                    { LanmevelTextKey.BrowseLobbies, "Parcourir les salons" },
                    { LanmevelTextKey.HostGame, "Héberger" },
                    { LanmevelTextKey.FindNow, "Trouver maintenant" },
                    { LanmevelTextKey.StayInLobby, "Rester dans le salon" },
                    { LanmevelTextKey.MatchEndedCountdown, "Partie terminée. Nouveau salon dans {0} s..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "L'hôte a fermé le salon. Nouveau salon dans {0} s..." },
                    { LanmevelTextKey.TimedOutCountdown, "Connexion à l'hôte expirée. Nouveau salon dans {0} s..." },
                    { LanmevelTextKey.RulesClassic, "Classique" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Personnalisé" },
                    { LanmevelTextKey.HoleProgress, "Trou {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Practice" }
                }
            },
            { "de", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Schnellspiel" },
                    { LanmevelTextKey.FindNewMatch, "Spiel suchen" },
                    { LanmevelTextKey.Searching, "Suche nach einer Lobby..." },
                    { LanmevelTextKey.MeasuringLatency, "Latenz wird gemessen..." },
                    { LanmevelTextKey.Joining, "Trete „{0}“ bei..." },
                    { LanmevelTextKey.JoiningAttempt, "Trete „{0}“ bei ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} Spieler" },
                    { LanmevelTextKey.NoLobbiesFound, "Keine verfügbaren öffentlichen Lobbys gefunden." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Keine öffentlichen Lobbys entsprechen deinen Filtern ({0} ausgefiltert)." },
                    { LanmevelTextKey.CouldNotJoin, "Konnte keiner verfügbaren Lobby beitreten." },
                    { LanmevelTextKey.SearchError, "Beim Suchen einer Lobby ist ein Fehler aufgetreten." },
                    { LanmevelTextKey.BrowseLobbies, "Lobbys durchsuchen" },
                    { LanmevelTextKey.HostGame, "Spiel hosten" },
                    { LanmevelTextKey.FindNow, "Jetzt suchen" },
                    { LanmevelTextKey.StayInLobby, "In Lobby bleiben" },
                    { LanmevelTextKey.MatchEndedCountdown, "Match beendet. Neue Lobby wird in {0} s gesucht..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "Host hat die Lobby geschlossen. Neue Lobby in {0} s..." },
                    { LanmevelTextKey.TimedOutCountdown, "Verbindung zum Host getrennt. Neue Lobby in {0} s..." },
                    { LanmevelTextKey.RulesClassic, "Klassisch" },
                    { LanmevelTextKey.RulesProGolf, "Profi-Golf" },
                    { LanmevelTextKey.RulesCustom, "Benutzerdef." },
                    { LanmevelTextKey.HoleProgress, "Loch {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Driving Range" }
                }
            },
            { "id", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Main Cepat" },
                    { LanmevelTextKey.FindNewMatch, "Cari Pertandingan" },
                    { LanmevelTextKey.Searching, "Mencari lobi..." },
                    { LanmevelTextKey.MeasuringLatency, "Mengukur latensi..." },
                    { LanmevelTextKey.Joining, "Bergabung ke \"{0}\"..." },
                    { LanmevelTextKey.JoiningAttempt, "Bergabung ke \"{0}\" ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} pemain" },
                    { LanmevelTextKey.NoLobbiesFound, "Tidak ada lobi publik yang tersedia." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Tidak ada lobi publik yang sesuai filter ({0} tersaring)." },
                    { LanmevelTextKey.CouldNotJoin, "Tidak dapat bergabung ke lobi yang tersedia." },
                    { LanmevelTextKey.SearchError, "Terjadi kesalahan saat mencari lobi." },
                    { LanmevelTextKey.BrowseLobbies, "Jelajahi Lobi" },
                    { LanmevelTextKey.HostGame, "Buat Game" },
                    { LanmevelTextKey.FindNow, "Cari Sekarang" },
                    { LanmevelTextKey.StayInLobby, "Tetap di Lobi" },
                    { LanmevelTextKey.MatchEndedCountdown, "Pertandingan selesai. Mencari lobi baru dalam {0} dtk..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "Host menutup lobi. Mencari lobi baru dalam {0} dtk..." },
                    { LanmevelTextKey.TimedOutCountdown, "Koneksi ke host habis waktu. Mencari lobi baru dalam {0} dtk..." },
                    { LanmevelTextKey.RulesClassic, "Klasik" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Kustom" },
                    { LanmevelTextKey.HoleProgress, "Hole {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Driving Range" }
                }
            },
            { "it", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Partita rapida" },
                    { LanmevelTextKey.FindNewMatch, "Trova partita" },
                    { LanmevelTextKey.Searching, "Ricerca di una lobby..." },
                    { LanmevelTextKey.MeasuringLatency, "Misurazione latenza..." },
                    { LanmevelTextKey.Joining, "Accesso a \"{0}\"..." },
                    { LanmevelTextKey.JoiningAttempt, "Accesso a \"{0}\" ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} giocatori" },
                    { LanmevelTextKey.NoLobbiesFound, "Nessuna lobby pubblica disponibile trovata." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Nessuna lobby pubblica corrisponde ai tuoi filtri ({0} escluse)." },
                    { LanmevelTextKey.CouldNotJoin, "Impossibile unirsi a una lobby disponibile." },
                    { LanmevelTextKey.SearchError, "Si è verificato un errore durante la ricerca di una lobby." },
                    { LanmevelTextKey.BrowseLobbies, "Sfoglia lobby" },
                    { LanmevelTextKey.HostGame, "Crea partita" },
                    { LanmevelTextKey.FindNow, "Trova ora" },
                    { LanmevelTextKey.StayInLobby, "Resta nella lobby" },
                    { LanmevelTextKey.MatchEndedCountdown, "Partita terminata. Nuova lobby tra {0}s..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "L'host ha chiuso la lobby. Nuova lobby tra {0}s..." },
                    { LanmevelTextKey.TimedOutCountdown, "Connessione all'host scaduta. Nuova lobby tra {0}s..." },
                    { LanmevelTextKey.RulesClassic, "Classico" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Personal." },
                    { LanmevelTextKey.HoleProgress, "Buca {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Campo pratica" }
                }
            },
            { "ja", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "クイックプレイ" },
                    { LanmevelTextKey.FindNewMatch, "新しい試合を探す" },
                    { LanmevelTextKey.Searching, "ロビーを検索中..." },
                    { LanmevelTextKey.MeasuringLatency, "通信遅延を測定中..." },
                    { LanmevelTextKey.Joining, "「{0}」に参加中..." },
                    { LanmevelTextKey.JoiningAttempt, "「{0}」に参加中 ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1}人" },
                    { LanmevelTextKey.NoLobbiesFound, "参加可能な公開ロビーが見つかりませんでした。" },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "フィルター条件に一致する公開ロビーがありません（{0}件を除外）。" },
                    { LanmevelTextKey.CouldNotJoin, "参加可能なロビーに参加できませんでした。" },
                    { LanmevelTextKey.SearchError, "ロビーの検索中にエラーが発生しました。" },
                    { LanmevelTextKey.BrowseLobbies, "ロビー一覧" },
                    { LanmevelTextKey.HostGame, "ホストする" },
                    { LanmevelTextKey.FindNow, "今すぐ探す" },
                    { LanmevelTextKey.StayInLobby, "ロビーに残る" },
                    { LanmevelTextKey.MatchEndedCountdown, "試合終了。{0}秒後に新しいロビーを探します..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "ホストがロビーを閉じました。{0}秒後に新しいロビーを探します..." },
                    { LanmevelTextKey.TimedOutCountdown, "ホストとの接続がタイムアウトしました。{0}秒後に新しいロビーを探します..." },
                    { LanmevelTextKey.RulesClassic, "クラシック" },
                    { LanmevelTextKey.RulesProGolf, "プロゴルフ" },
                    { LanmevelTextKey.RulesCustom, "カスタム" },
                    { LanmevelTextKey.HoleProgress, "ホール {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "練習場" }
                }
            },
            { "ko", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "빠른 대전" },
                    { LanmevelTextKey.FindNewMatch, "새 매치 찾기" },
                    { LanmevelTextKey.Searching, "로비 검색 중..." },
                    { LanmevelTextKey.MeasuringLatency, "지연 시간 측정 중..." },
                    { LanmevelTextKey.Joining, "\"{0}\" 참가 중..." },
                    { LanmevelTextKey.JoiningAttempt, "\"{0}\" 참가 중 ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1}명" },
                    { LanmevelTextKey.NoLobbiesFound, "참가 가능한 공개 로비를 찾을 수 없습니다." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "필터 조건에 맞는 공개 로비가 없습니다({0}개 제외됨)." },
                    { LanmevelTextKey.CouldNotJoin, "사용 가능한 로비에 참가할 수 없습니다." },
                    { LanmevelTextKey.SearchError, "로비를 검색하는 중 오류가 발생했습니다." },
                    { LanmevelTextKey.BrowseLobbies, "로비 찾아보기" },
                    { LanmevelTextKey.HostGame, "방 만들기" },
                    { LanmevelTextKey.FindNow, "지금 찾기" },
                    { LanmevelTextKey.StayInLobby, "로비에 남기" },
                    { LanmevelTextKey.MatchEndedCountdown, "경기 종료. {0}초 후 새 로비를 찾습니다..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "호스트가 로비를 닫았습니다. {0}초 후 새 로비를 찾습니다..." },
                    { LanmevelTextKey.TimedOutCountdown, "호스트 연결 시간 초과. {0}초 후 새 로비를 찾습니다..." },
                    { LanmevelTextKey.RulesClassic, "클래식" },
                    { LanmevelTextKey.RulesProGolf, "프로 골프" },
                    { LanmevelTextKey.RulesCustom, "커스텀" },
                    { LanmevelTextKey.HoleProgress, "{0}/{1}홀" },
                    { LanmevelTextKey.DrivingRange, "연습장" }
                }
            },
            { "ms", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Main Pantas" },
                    { LanmevelTextKey.FindNewMatch, "Cari Perlawanan" },
                    { LanmevelTextKey.Searching, "Mencari lobi..." },
                    { LanmevelTextKey.MeasuringLatency, "Mengukur kependaman..." },
                    { LanmevelTextKey.Joining, "Menyertai \"{0}\"..." },
                    { LanmevelTextKey.JoiningAttempt, "Menyertai \"{0}\" ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} pemain" },
                    { LanmevelTextKey.NoLobbiesFound, "Tiada lobi awam yang tersedia ditemui." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Tiada lobi awam yang sepadan dengan penapis anda ({0} ditapis)." },
                    { LanmevelTextKey.CouldNotJoin, "Tidak dapat menyertai lobi yang tersedia." },
                    { LanmevelTextKey.SearchError, "Ralat berlaku semasa mencari lobi." },
                    { LanmevelTextKey.BrowseLobbies, "Semak Lobi" },
                    { LanmevelTextKey.HostGame, "Hos Permainan" },
                    { LanmevelTextKey.FindNow, "Cari Sekarang" },
                    { LanmevelTextKey.StayInLobby, "Kekal di Lobi" },
                    { LanmevelTextKey.MatchEndedCountdown, "Perlawanan tamat. Mencari lobi baharu dalam {0}s..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "Hos menutup lobi. Mencari lobi baharu dalam {0}s..." },
                    { LanmevelTextKey.TimedOutCountdown, "Sambungan ke hos tamat masa. Mencari lobi baharu dalam {0}s..." },
                    { LanmevelTextKey.RulesClassic, "Klasik" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Tersuai" },
                    { LanmevelTextKey.HoleProgress, "Lubang {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Driving Range" }
                }
            },
            { "pl", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Szybka gra" },
                    { LanmevelTextKey.FindNewMatch, "Znajdź mecz" },
                    { LanmevelTextKey.Searching, "Szukanie lobby..." },
                    { LanmevelTextKey.MeasuringLatency, "Pomiar opóźnienia..." },
                    { LanmevelTextKey.Joining, "Dołączanie do „{0}”..." },
                    { LanmevelTextKey.JoiningAttempt, "Dołączanie do „{0}” ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} graczy" },
                    { LanmevelTextKey.NoLobbiesFound, "Nie znaleziono dostępnych publicznych lobby." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Żadne publiczne lobby nie pasuje do filtrów ({0} odfiltrowano)." },
                    { LanmevelTextKey.CouldNotJoin, "Nie udało się dołączyć do dostępnego lobby." },
                    { LanmevelTextKey.SearchError, "Wystąpił błąd podczas wyszukiwania lobby." },
                    { LanmevelTextKey.BrowseLobbies, "Przeglądaj lobby" },
                    { LanmevelTextKey.HostGame, "Załóż grę" },
                    { LanmevelTextKey.FindNow, "Szukaj teraz" },
                    { LanmevelTextKey.StayInLobby, "Zostań w lobby" },
                    { LanmevelTextKey.MatchEndedCountdown, "Mecz zakończony. Szukanie nowego lobby za {0} s..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "Host zamknął lobby. Szukanie nowego lobby za {0} s..." },
                    { LanmevelTextKey.TimedOutCountdown, "Upłynął limit czasu połączenia z hostem. Nowe lobby za {0} s..." },
                    { LanmevelTextKey.RulesClassic, "Klasyczny" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Własny" },
                    { LanmevelTextKey.HoleProgress, "Dołek {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Strzelnica" }
                }
            },
            { "pt-BR", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Partida rápida" },
                    { LanmevelTextKey.FindNewMatch, "Buscar partida" },
                    { LanmevelTextKey.Searching, "Procurando um lobby..." },
                    { LanmevelTextKey.MeasuringLatency, "Medindo latência..." },
                    { LanmevelTextKey.Joining, "Entrando em \"{0}\"..." },
                    { LanmevelTextKey.JoiningAttempt, "Entrando em \"{0}\" ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} jogadores" },
                    { LanmevelTextKey.NoLobbiesFound, "Nenhum lobby público disponível encontrado." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Nenhum lobby público corresponde aos seus filtros ({0} filtrados)." },
                    { LanmevelTextKey.CouldNotJoin, "Não foi possível entrar em um lobby disponível." },
                    { LanmevelTextKey.SearchError, "Ocorreu um erro ao procurar um lobby." },
                    { LanmevelTextKey.BrowseLobbies, "Ver lobbies" },
                    { LanmevelTextKey.HostGame, "Criar sala" },
                    { LanmevelTextKey.FindNow, "Buscar agora" },
                    { LanmevelTextKey.StayInLobby, "Ficar no lobby" },
                    { LanmevelTextKey.MatchEndedCountdown, "Partida encerrada. Buscando novo lobby em {0}s..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "O host fechou o lobby. Buscando novo lobby em {0}s..." },
                    { LanmevelTextKey.TimedOutCountdown, "Tempo esgotado na conexão com o host. Novo lobby em {0}s..." },
                    { LanmevelTextKey.RulesClassic, "Clássico" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Personal." },
                    { LanmevelTextKey.HoleProgress, "Buraco {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Área de treino" }
                }
            },
            { "ru", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Быстрая игра" },
                    { LanmevelTextKey.FindNewMatch, "Найти матч" },
                    { LanmevelTextKey.Searching, "Поиск лобби..." },
                    { LanmevelTextKey.MeasuringLatency, "Проверка задержки..." },
                    { LanmevelTextKey.Joining, "Вход в «{0}»..." },
                    { LanmevelTextKey.JoiningAttempt, "Вход в «{0}» ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} игр." },
                    { LanmevelTextKey.NoLobbiesFound, "Доступных открытых лобби не найдено." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Нет открытых лобби, подходящих под фильтры (скрыто: {0})." },
                    { LanmevelTextKey.CouldNotJoin, "Не удалось подключиться к доступному лобби." },
                    { LanmevelTextKey.SearchError, "Произошла ошибка при поиске лобби." },
                    { LanmevelTextKey.BrowseLobbies, "Список лобби" },
                    { LanmevelTextKey.HostGame, "Создать игру" },
                    { LanmevelTextKey.FindNow, "Найти сейчас" },
                    { LanmevelTextKey.StayInLobby, "Остаться в лобби" },
                    { LanmevelTextKey.MatchEndedCountdown, "Матч завершён. Поиск нового лобби через {0} с..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "Хост закрыл лобби. Поиск нового лобби через {0} с..." },
                    { LanmevelTextKey.TimedOutCountdown, "Превышено время ожидания хоста. Новое лобби через {0} с..." },
                    { LanmevelTextKey.RulesClassic, "Классика" },
                    { LanmevelTextKey.RulesProGolf, "Про-гольф" },
                    { LanmevelTextKey.RulesCustom, "Свои правила" },
                    { LanmevelTextKey.HoleProgress, "Лунка {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Тренировка" }
                }
            },
            { "es-419", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Partida rápida" },
                    { LanmevelTextKey.FindNewMatch, "Buscar partida" },
                    { LanmevelTextKey.Searching, "Buscando una sala..." },
                    { LanmevelTextKey.MeasuringLatency, "Midiendo latencia..." },
                    { LanmevelTextKey.Joining, "Uniéndose a \"{0}\"..." },
                    { LanmevelTextKey.JoiningAttempt, "Uniéndose a \"{0}\" ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} jugadores" },
                    { LanmevelTextKey.NoLobbiesFound, "No se encontraron salas públicas disponibles." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Ninguna sala pública coincide con tus filtros ({0} filtradas)." },
                    { LanmevelTextKey.CouldNotJoin, "No se pudo unir a una sala disponible." },
                    { LanmevelTextKey.SearchError, "Ocurrió un error al buscar una sala." },
                    { LanmevelTextKey.BrowseLobbies, "Explorar salas" },
                    { LanmevelTextKey.HostGame, "Crear partida" },
                    { LanmevelTextKey.FindNow, "Buscar ahora" },
                    { LanmevelTextKey.StayInLobby, "Quedarse en la sala" },
                    { LanmevelTextKey.MatchEndedCountdown, "Partida terminada. Buscando nueva sala en {0} s..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "El anfitrión cerró la sala. Buscando nueva sala en {0} s..." },
                    { LanmevelTextKey.TimedOutCountdown, "Se agotó la conexión con el anfitrión. Nueva sala en {0} s..." },
                    { LanmevelTextKey.RulesClassic, "Clásico" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Personal." },
                    { LanmevelTextKey.HoleProgress, "Hoyo {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Práctica" }
                }
            },
            { "es-ES", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Partida rápida" },
                    { LanmevelTextKey.FindNewMatch, "Buscar partida" },
                    { LanmevelTextKey.Searching, "Buscando una sala..." },
                    { LanmevelTextKey.MeasuringLatency, "Midiendo latencia..." },
                    { LanmevelTextKey.Joining, "Uniéndote a «{0}»..." },
                    { LanmevelTextKey.JoiningAttempt, "Uniéndote a «{0}» ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} jugadores" },
                    { LanmevelTextKey.NoLobbiesFound, "No se han encontrado salas públicas disponibles." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Ninguna sala pública coincide con tus filtros ({0} filtradas)." },
                    { LanmevelTextKey.CouldNotJoin, "No se ha podido unir a una sala disponible." },
                    { LanmevelTextKey.SearchError, "Se ha producido un error al buscar una sala." },
                    { LanmevelTextKey.BrowseLobbies, "Explorar salas" },
                    { LanmevelTextKey.HostGame, "Crear partida" },
                    { LanmevelTextKey.FindNow, "Buscar ahora" },
                    { LanmevelTextKey.StayInLobby, "Quedarse en la sala" },
                    { LanmevelTextKey.MatchEndedCountdown, "Partida finalizada. Buscando nueva sala en {0} s..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "El anfitrión cerró la sala. Buscando nueva sala en {0} s..." },
                    { LanmevelTextKey.TimedOutCountdown, "Tiempo de conexión con el anfitrión agotado. Nueva sala en {0} s..." },
                    { LanmevelTextKey.RulesClassic, "Clásico" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Personal." },
                    { LanmevelTextKey.HoleProgress, "Hoyo {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Prácticas" }
                }
            },
            { "th", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "เล่นด่วน" },
                    { LanmevelTextKey.FindNewMatch, "หาแมตช์ใหม่" },
                    { LanmevelTextKey.Searching, "กำลังค้นหาล็อบบี้..." },
                    { LanmevelTextKey.MeasuringLatency, "กำลังวัดค่าปิง..." },
                    { LanmevelTextKey.Joining, "กำลังเข้าร่วม \"{0}\"..." },
                    { LanmevelTextKey.JoiningAttempt, "กำลังเข้าร่วม \"{0}\" ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} คน" },
                    { LanmevelTextKey.NoLobbiesFound, "ไม่พบล็อบบี้สาธารณะที่ว่าง" },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "ไม่พบล็อบบี้สาธารณะที่ตรงกับตัวกรองของคุณ (กรองออก {0} ห้อง)" },
                    { LanmevelTextKey.CouldNotJoin, "ไม่สามารถเข้าร่วมล็อบบี้ที่ว่างได้" },
                    { LanmevelTextKey.SearchError, "เกิดข้อผิดพลาดขณะค้นหาล็อบบี้" },
                    { LanmevelTextKey.BrowseLobbies, "ดูล็อบบี้ทั้งหมด" },
                    { LanmevelTextKey.HostGame, "สร้างห้อง" },
                    { LanmevelTextKey.FindNow, "ค้นหาเลย" },
                    { LanmevelTextKey.StayInLobby, "อยู่ในล็อบบี้ต่อ" },
                    { LanmevelTextKey.MatchEndedCountdown, "จบแมตช์แล้ว กำลังหาล็อบบี้ใหม่ใน {0} วิ..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "โฮสต์ปิดล็อบบี้แล้ว กำลังหาล็อบบี้ใหม่ใน {0} วิ..." },
                    { LanmevelTextKey.TimedOutCountdown, "หมดเวลาเชื่อมต่อกับโฮสต์ กำลังหาล็อบบี้ใหม่ใน {0} วิ..." },
                    { LanmevelTextKey.RulesClassic, "คลาสสิก" },
                    { LanmevelTextKey.RulesProGolf, "โปรกอล์ฟ" },
                    { LanmevelTextKey.RulesCustom, "กำหนดเอง" },
                    { LanmevelTextKey.HoleProgress, "หลุม {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "สนามซ้อม" }
                }
            },
            { "tr", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Hızlı Oyun" },
                    { LanmevelTextKey.FindNewMatch, "Yeni Maç Bul" },
                    { LanmevelTextKey.Searching, "Lobi aranıyor..." },
                    { LanmevelTextKey.MeasuringLatency, "Gecikme ölçülüyor..." },
                    { LanmevelTextKey.Joining, "\"{0}\" lobisine katılınıyor..." },
                    { LanmevelTextKey.JoiningAttempt, "\"{0}\" lobisine katılınıyor ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} oyuncu" },
                    { LanmevelTextKey.NoLobbiesFound, "Uygun herkese açık lobi bulunamadı." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Filtrelerinize uyan herkese açık lobi bulunamadı ({0} elendi)." },
                    { LanmevelTextKey.CouldNotJoin, "Uygun bir lobiye katılınamadı." },
                    { LanmevelTextKey.SearchError, "Lobi aranırken bir hata oluştu." },
                    { LanmevelTextKey.BrowseLobbies, "Lobilere Göz At" },
                    { LanmevelTextKey.HostGame, "Oyun Kur" },
                    { LanmevelTextKey.FindNow, "Şimdi Bul" },
                    { LanmevelTextKey.StayInLobby, "Lobide Kal" },
                    { LanmevelTextKey.MatchEndedCountdown, "Maç bitti. {0} sn içinde yeni lobi aranacak..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "Kurucu lobiyi kapattı. {0} sn içinde yeni lobi aranacak..." },
                    { LanmevelTextKey.TimedOutCountdown, "Kurucu bağlantısı zaman aşımına uğradı. {0} sn içinde yeni lobi aranacak..." },
                    { LanmevelTextKey.RulesClassic, "Klasik" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Özel" },
                    { LanmevelTextKey.HoleProgress, "Delik {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Antrenman" }
                }
            },
            { "uk", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Швидка гра" },
                    { LanmevelTextKey.FindNewMatch, "Знайти матч" },
                    { LanmevelTextKey.Searching, "Пошук лобі..." },
                    { LanmevelTextKey.MeasuringLatency, "Вимірювання затримки..." },
                    { LanmevelTextKey.Joining, "Приєднання до «{0}»..." },
                    { LanmevelTextKey.JoiningAttempt, "Приєднання до «{0}» ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} грав." },
                    { LanmevelTextKey.NoLobbiesFound, "Доступних відкритих лобі не знайдено." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Немає відкритих лобі, що відповідають фільтрам (відфільтровано: {0})." },
                    { LanmevelTextKey.CouldNotJoin, "Не вдалося приєднатися до доступного лобі." },
                    { LanmevelTextKey.SearchError, "Сталася помилка під час пошуку лобі." },
                    { LanmevelTextKey.BrowseLobbies, "Переглянути лобі" },
                    { LanmevelTextKey.HostGame, "Створити гру" },
                    { LanmevelTextKey.FindNow, "Знайти зараз" },
                    { LanmevelTextKey.StayInLobby, "Залишитися в лобі" },
                    { LanmevelTextKey.MatchEndedCountdown, "Матч завершено. Пошук нового лобі через {0} с..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "Хост закрив лобі. Пошук нового лобі через {0} с..." },
                    { LanmevelTextKey.TimedOutCountdown, "Час з'єднання з хостом вичерпано. Нове лобі через {0} с..." },
                    { LanmevelTextKey.RulesClassic, "Класика" },
                    { LanmevelTextKey.RulesProGolf, "Про-гольф" },
                    { LanmevelTextKey.RulesCustom, "Свої правила" },
                    { LanmevelTextKey.HoleProgress, "Лунка {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Тренування" }
                }
            },
            { "vi", new Dictionary<LanmevelTextKey, string>
                {
                    { LanmevelTextKey.Lanmevel, "Chơi nhanh" },
                    { LanmevelTextKey.FindNewMatch, "Tìm trận mới" },
                    { LanmevelTextKey.Searching, "Đang tìm phòng..." },
                    { LanmevelTextKey.MeasuringLatency, "Đang đo độ trễ..." },
                    { LanmevelTextKey.Joining, "Đang vào \"{0}\"..." },
                    { LanmevelTextKey.JoiningAttempt, "Đang vào \"{0}\" ({1}/{2})..." },
                    { LanmevelTextKey.PlayersCount, "{0}/{1} người chơi" },
                    { LanmevelTextKey.NoLobbiesFound, "Không tìm thấy phòng công khai nào." },
                    { LanmevelTextKey.NoLobbiesMatchedFilters, "Không có phòng công khai nào khớp bộ lọc của bạn (đã lọc {0})." },
                    { LanmevelTextKey.CouldNotJoin, "Không thể tham gia phòng khả dụng." },
                    { LanmevelTextKey.SearchError, "Đã xảy ra lỗi khi tìm phòng." },
                    { LanmevelTextKey.BrowseLobbies, "Duyệt phòng" },
                    { LanmevelTextKey.HostGame, "Tạo phòng" },
                    { LanmevelTextKey.FindNow, "Tìm ngay" },
                    { LanmevelTextKey.StayInLobby, "Ở lại phòng" },
                    { LanmevelTextKey.MatchEndedCountdown, "Trận đấu kết thúc. Tìm phòng mới sau {0} giây..." },
                    { LanmevelTextKey.LobbyClosedCountdown, "Chủ phòng đã đóng phòng. Tìm phòng mới sau {0} giây..." },
                    { LanmevelTextKey.TimedOutCountdown, "Hết thời gian kết nối chủ phòng. Tìm phòng mới sau {0} giây..." },
                    { LanmevelTextKey.RulesClassic, "Cổ điển" },
                    { LanmevelTextKey.RulesProGolf, "Pro Golf" },
                    { LanmevelTextKey.RulesCustom, "Tùy chỉnh" },
                    { LanmevelTextKey.HoleProgress, "Lỗ {0}/{1}" },
                    { LanmevelTextKey.DrivingRange, "Sân tập" }
                }
            }
        };

        /// <summary>
        /// Locale code that _cachedTable was resolved for. It is null before the first Get and
        /// after InvalidateCache, and it is compared exactly as GetCurrentLocaleCode returned it,
        /// not normalised.
        /// </summary>
        private static string _cachedLocaleCode;
        /// <summary>
        /// Table chosen for _cachedLocaleCode. It is a reference to one of the dictionaries in
        /// Tables, possibly English itself, so it costs nothing beyond the tables themselves.
        /// </summary>
        private static Dictionary<LanmevelTextKey, string> _cachedTable;

        /// <summary>
        /// Forces the next Get to run ResolveTable again even when the locale code has not changed.
        /// It only resets the cache; the next Get rebuilds it on demand.
        /// </summary>
        internal static void InvalidateCache()
        {
            // With the code back to null, the next Get cannot treat any real code as equal to the
            // cached one.
            _cachedLocaleCode = null;
            // A null table alone is enough to make Get re-resolve, whatever the cached code holds.
            _cachedTable = null;
        }

        /// <summary>
        /// Returns the text for key in the current locale. The locale code is read on every call,
        /// but the lookup chain in ResolveTable runs only when the table has been cleared or the
        /// code differs from the cached one. Example: while the locale stays "fr-CA", the first
        /// call resolves the fr table and later calls reuse it until the locale changes or
        /// InvalidateCache runs.
        /// </summary>
        internal static string Get(LanmevelTextKey key)
        {
            // This value is never null or empty, because GetCurrentLocaleCode substitutes "en" in
            // those cases.
            string localeCode = GetCurrentLocaleCode();

            // The comparison is ordinal and case-sensitive, unlike the Tables lookup. So a switch
            // from "en-US" to "EN-us" still triggers a fresh resolution, even though both end at
            // English.
            if (_cachedTable == null || !string.Equals(_cachedLocaleCode, localeCode, StringComparison.Ordinal))
            {
                // The code and table are assigned together so that the pair always describes the
                // same locale for later calls.
                _cachedLocaleCode = localeCode;
                // ResolveTable returns a dictionary on every path, so after this line _cachedTable
                // is set.
                _cachedTable = ResolveTable(localeCode);
            }

            // An entry that exists but holds an empty string counts as missing, so a blank
            // translation shows the English text rather than nothing. The null check cannot fail
            // after the block above; it only guards the lookup.
            if (_cachedTable != null && _cachedTable.TryGetValue(key, out string translated) && !string.IsNullOrEmpty(translated))
                return translated;

            // These are the last resorts: first the English entry, then the enum member's name. A
            // key added to LanmevelTextKey but not to English therefore shows as its identifier,
            // for example "DrivingRange", instead of throwing.
            return English.TryGetValue(key, out string fallback) ? fallback : key.ToString();
        }

        /// <summary>
        /// Fills the key's positional placeholders with args using string.Format. Because no format
        /// provider is passed, numbers follow the current culture. Example: Format(JoiningAttempt,
        /// "Park", 2, 3) under English gives Joining "Park" (2/3)... Under ko the same values go
        /// into the Korean template, where the text around the indices differs.
        /// </summary>
        internal static string Format(LanmevelTextKey key, params object[] args)
        {
            // The template always comes from Get, so it gets the same locale choice and English
            // fallback as unformatted text.
            string format = Get(key);
            // With no arguments the template is returned as is, braces included; for example
            // Format(HoleProgress) gives "Hole {0}/{1}". A literal null passed for the params
            // array binds to args itself and also ends here.
            if (args == null || args.Length == 0)
                return format;

            // string.Format throws FormatException when the template names an index beyond args,
            // or when it has an unbalanced brace. Example: Format(HoleProgress, 4) against "Hole
            // {0}/{1}" references index 1 with only one argument.
            try
            {
                // Extra arguments that the template never references are ignored without error. So
                // a translation may leave out a placeholder without causing a failure.
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // On a formatting failure the unfilled template is returned, so the caller gets
                // readable text with literal placeholders rather than an exception.
                return format;
            }
        }

        /// <summary>
        /// Reads the code of Unity's selected locale, such as "fr" or "zh-Hant". It returns "en"
        /// when no locale is selected, when the locale's code is null or empty, or when reading it
        /// throws.
        /// </summary>
        private static string GetCurrentLocaleCode()
        {
            // The whole read sits inside the try block, so any exception from the localization
            // settings is swallowed. Text lookup then keeps working with the English table.
            try
            {
                // This is read again on every Get call rather than cached here, so a locale change
                // takes effect on the next lookup.
                UnityEngine.Localization.Locale locale = LocalizationSettings.SelectedLocale;
                // The code is returned exactly as Unity reports it. Case and separators are left
                // for ResolveTable to handle.
                if (locale != null && !string.IsNullOrEmpty(locale.Identifier.Code))
                    return locale.Identifier.Code;
            }
            catch (Exception)
            {
            }

            // This same fallback is used for a missing locale, an empty code and an exception
            // alike.
            return "en";
        }

        /// <summary>
        /// Picks a table in a fixed order. A blank code gives English. Next comes an exact,
        /// case-insensitive key match. For a hyphenated code, the part before the first hyphen is
        /// then tried as a key, followed by hand-routed Chinese, Spanish and Portuguese variants.
        /// Anything still unmatched gives English. Every path returns a dictionary taken from
        /// Tables, never null and never a new one.
        /// </summary>
        private static Dictionary<LanmevelTextKey, string> ResolveTable(string localeCode)
        {
            // A null, empty or whitespace-only code goes straight to English, before any lookup
            // that would need a real key.
            if (string.IsNullOrWhiteSpace(localeCode))
                return English;

            // An exact match wins first, so "zh-TW", "es-419" and "pt-br" reach their own tables
            // without the base-language rules below.
            if (Tables.TryGetValue(localeCode, out Dictionary<LanmevelTextKey, string> exact))
                return exact;

            // Only the first hyphen matters. For "zh-Hant-TW" the index is 2 and the base language
            // is "zh".
            int hyphenIndex = localeCode.IndexOf('-');
            // This requires at least one character before the hyphen. A code that starts with a
            // hyphen, or that uses another separator such as an underscore, goes to the else
            // branch and is compared as a whole.
            if (hyphenIndex > 0)
            {
                // Examples: "fr-CA" gives "fr", which maps to the French table, and "en-GB" gives
                // "en", which maps to English.
                string baseLanguage = localeCode.Substring(0, hyphenIndex);
                // This handles regional variants of every language whose table is keyed by its
                // bare code, such as "de-AT" or "ja-JP".
                if (Tables.TryGetValue(baseLanguage, out Dictionary<LanmevelTextKey, string> baseTable))
                    return baseTable;

                // Tables has no plain "zh" key, so every "zh-..." code not matched exactly falls
                // through to this branch.
                if (string.Equals(baseLanguage, "zh", StringComparison.OrdinalIgnoreCase))
                {
                    // Script and region markers are searched for anywhere in the code, ignoring
                    // case. "zh-Hant", "zh-HK", "zh-MO" and "zh-Hant-TW" all count as traditional.
                    // "zh-Hans", "zh-SG" and "zh-Hans-CN" do not, because "Hans" does not contain
                    // "Hant".
                    bool traditional =
                        localeCode.IndexOf("Hant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        localeCode.IndexOf("HK", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        localeCode.IndexOf("MO", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        localeCode.IndexOf("TW", StringComparison.OrdinalIgnoreCase) >= 0;

                    // Traditional codes use the zh-TW table and all other Chinese codes use zh-CN.
                    // Both keys must stay in Tables for this indexer not to throw.
                    return Tables[traditional ? "zh-TW" : "zh-CN"];
                }

                // A region other than an exact "es-419" or "es-ES", such as "es-MX" or "es-AR",
                // gets the es-ES table. Only a code equal to "es-419", ignoring case, reaches the
                // Latin American table.
                if (string.Equals(baseLanguage, "es", StringComparison.OrdinalIgnoreCase))
                    return Tables["es-ES"];

                // "pt-PT" and every other "pt-..." code use pt-BR, the only Portuguese table.
                if (string.Equals(baseLanguage, "pt", StringComparison.OrdinalIgnoreCase))
                    return Tables["pt-BR"];
            }
            else
            {
                // A bare "zh" has no script or region to inspect, so it defaults to simplified
                // Chinese.
                if (string.Equals(localeCode, "zh", StringComparison.OrdinalIgnoreCase))
                    return Tables["zh-CN"];
                // A bare "es" has no region, so it uses the es-ES table, just as unlisted Spanish
                // regions do.
                if (string.Equals(localeCode, "es", StringComparison.OrdinalIgnoreCase))
                    return Tables["es-ES"];
                // A bare "pt" maps to pt-BR for the same reason as the hyphenated Portuguese
                // codes.
                if (string.Equals(localeCode, "pt", StringComparison.OrdinalIgnoreCase))
                    return Tables["pt-BR"];
            }

            // Languages with no table, such as "nl" or "sv-SE", end here with English. So do codes
            // like "zh_TW" that use no hyphen and match no key.
            return English;
        }
    }
}
