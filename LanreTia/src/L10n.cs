/*
 * Maps a message key to a display string in the user's UI language. A reference English table and
 * German, French and Italian tables are built once, when the type is initialized. T picks a table
 * by two-letter language code and falls back to English when the language is unknown or the key is
 * absent from the chosen table. If English lacks the key too, T returns the key text itself.
 * Format arguments are applied with the current culture, and only when some are passed.
 */
using System.Globalization;

namespace LanreTia;

/// <summary>
/// User-facing strings for the resident shell (notifications, alerts, menu).
/// English is complete; de, fr and it fall back to English per key
/// where a translation is missing.
/// </summary>
internal static class L10n
{
    /// <summary>
    /// Keys are the lowercase two-letter codes that TwoLetterISOLanguageName yields, compared
    /// ordinally, so a region such as de-AT still maps to the de table. Each builder runs once and
    /// returns its own dictionary, and nothing in this class changes the dictionaries afterwards.
    /// The builders use index initializers, so a key written twice in one table does not throw: the
    /// later entry silently replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new(StringComparer.Ordinal)
    {
        ["en"] = En(),
        ["de"] = De(),
        ["fr"] = Fr(),
        ["it"] = It(),
    };

    /// <summary>Looks the key up for the UI culture, formatting with the current culture.</summary>
    public static string T(string key, params object[] args)
    {
        // Uses the UI culture rather than the formatting culture. A machine with an English UI and
        // German regional settings gets English text with German number formatting. An invariant
        // UI culture yields "iv", which has no table.
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (!Tables.TryGetValue(language, out var table))
        {
            // Any language without a table, for example ja, reads the English table.
            table = Tables["en"];
        }
        // A miss here falls through to English for that key only, not for the whole language. For
        // example, menu-done-editing and the done-* and notify-manual-* keys exist only in the
        // English table. A German user therefore sees those entries in English while the rest of
        // the UI stays German.
        if (!table.TryGetValue(key, out var format))
        {
            // If English also lacks the key, TryGetValue leaves format null, and the next line
            // handles that case.
            Tables["en"].TryGetValue(key, out format);
        }
        // Returning the key means callers never receive null. A misspelled key such as
        // "menu-quitt" is shown verbatim in the UI.
        format ??= key;
        // With no arguments, the format string is returned untouched and its braces are not
        // processed: T("notify-closed-title") gives the literal "{0}". With arguments,
        // T("menu-counts", 2, 1) under English gives "Open: 2   Recovery: 1". string.Format throws
        // FormatException when a placeholder index exceeds the arguments supplied. For example,
        // error-http uses {0} and {1}, so passing a single argument throws.
        return args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
    }

    /// <summary>Reference table. Keys follow <c>section-what</c>.</summary>
    private static Dictionary<string, string> En() => new(StringComparer.Ordinal)
    {
        ["notify-closed-title"] = "{0}",
        ["notify-closed-body"] = "All changes have been uploaded to Galvilia. The file is now available again for others to edit.",
        ["notify-opening-title"] = "{0}",
        ["notify-opening-body"] = "File is being opened. Changes are uploaded automatically, and the file remains locked for others until you close it.",
        ["notify-could-not-open-title"] = "Could not open {0}",
        ["notify-file-not-downloaded"] = "File was not downloaded",
        ["notify-file-locked-title"] = "File is locked",
        ["notify-locked-by"] = "Locked by {0}",
        ["notify-locked-other"] = "Another client holds the lock",
        ["notify-ticket-expired-title"] = "Ticket expired",
        ["notify-ticket-expired-body"] = "Use Edit locally in Galvilia again.",
        ["notify-ticket-rebind-body"] = "Use Edit locally in Galvilia again to rebind this file.",
        ["notify-upload-failed-title"] = "Upload failed",
        ["notify-loopback-failed"] = "Could not listen on 127.0.0.1:17891. Another copy of LanreTia may already be running.",
        ["alert-connect-title"] = "Connect {0} to LanreTia?",
        ["alert-allow-title"] = "Allow {0} to open files?",
        ["alert-site-body"] = "This site wants to use LanreTia to download and open files on this computer.",
        ["alert-deny"] = "Deny",
        ["alert-connect"] = "Connect",
        ["alert-allow"] = "Allow",
        ["alert-discard-title"] = "Discard local copy?",
        ["alert-discard-body"] = "This deletes the cached file. Unsaved edits will be lost.",
        ["alert-discard"] = "Discard",
        ["alert-cancel"] = "Cancel",
        ["menu-counts"] = "Open: {0}   Recovery: {1}",
        ["menu-open-sessions"] = "Open sessions",
        ["menu-needs-recovery"] = "Needs recovery",
        ["menu-settings"] = "Settings…",
        ["menu-quit"] = "Quit LanreTia",
        ["menu-show-in-folder"] = "Show in folder",
        ["menu-open-local-file"] = "Open local file",
        ["menu-save-copy"] = "Save a copy…",
        ["menu-retry-upload"] = "Retry upload",
        ["menu-discard"] = "Discard…",
        ["menu-session-title"] = "{0} — {1} ({2})",
        ["status-open"] = "open",
        ["status-uploaded"] = "uploaded",
        ["status-needs-ticket"] = "needs ticket",
        ["status-conflict"] = "conflict",
        ["status-error"] = "error",
        ["status-dirty"] = "dirty",
        ["error-invalid-launch-url"] = "Invalid launch URL: {0}",
        ["error-invalid-file-url"] = "Invalid file URL: {0}",
        ["error-unauthorized"] = "Ticket expired",
        ["error-locked-by"] = "Locked by {0}",
        ["error-locked-other"] = "Another client holds the lock",
        ["error-conflict"] = "Conflict",
        ["error-precondition"] = "Server revision changed",
        ["error-http"] = "HTTP {0} {1}",
        ["error-unreadable"] = "File not readable",
        ["error-io"] = "{0}",
        ["error-insecure-origin"] = "Insecure origin: {0}",
        ["error-unsigned-config"] = "Galvilia config signature missing or invalid",
        ["error-origin-denied"] = "Origin not allowed: {0}",
        ["settings-title"] = "Settings",
        ["settings-allowed-sites"] = "Allowed sites",
        ["settings-allowed-hint"] = "One site per line, for example https://app.example",
        ["settings-managed-sites"] = "Managed sites",
        ["settings-none"] = "None",
        ["settings-prompt"] = "Prompt before trusting a new site",
        ["settings-prompt-hint"] = "When disabled, only the sites listed above and managed sites are allowed.",
        ["settings-open-log"] = "Open Log",
        ["settings-done"] = "Done",
        ["menu-done-editing"] = "Done editing…",
        ["done-title"] = "{0}",
        ["done-body"] = "LanreTia cannot tell when this file is closed. Click Done when you have finished editing. Saves still upload automatically.",
        ["done-button"] = "Done",
        ["done-upload-none"] = "Not uploaded yet",
        ["done-upload-just-now"] = "Uploaded just now",
        ["done-upload-seconds"] = "Uploaded {0} seconds ago",
        ["done-upload-minute"] = "Uploaded 1 minute ago",
        ["done-upload-minutes"] = "Uploaded {0} minutes ago",
        ["done-upload-hour"] = "Uploaded 1 hour ago",
        ["done-upload-hours"] = "Uploaded {0} hours ago",
        ["done-upload-pending"] = "{0}. Unsaved changes are waiting to upload.",
        ["notify-manual-title"] = "{0}",
        ["notify-manual-body"] = "Click Done when you have finished editing.",
    };

    /// <summary>
    /// German table. A key added to En but not here reaches German users in English, through the
    /// fallback in T. Placeholders should keep the same indices as the English entry, because
    /// callers pass one argument list whatever the language.
    /// </summary>
    private static Dictionary<string, string> De() => new(StringComparer.Ordinal)
    {
        ["notify-closed-title"] = "{0}",
        ["notify-closed-body"] = "Alle Änderungen sind auf Galvilia hochgeladen, und die Datei kann wieder von anderen bearbeitet werden.",
        ["notify-opening-title"] = "{0}",
        ["notify-opening-body"] = "Die Datei wird geöffnet. Änderungen automatisch hochgeladen und die Datei ist für andere gesperrt.",
        ["notify-could-not-open-title"] = "{0} konnte nicht geöffnet werden",
        ["notify-file-not-downloaded"] = "Datei wurde nicht heruntergeladen",
        ["notify-file-locked-title"] = "Datei ist gesperrt",
        ["notify-locked-by"] = "Gesperrt von {0}",
        ["notify-locked-other"] = "Ein anderer Client hält die Sperre",
        ["notify-ticket-expired-title"] = "Ticket abgelaufen",
        ["notify-ticket-expired-body"] = "Lokal bearbeiten in Galvilia erneut verwenden.",
        ["notify-ticket-rebind-body"] = "Lokal bearbeiten in Galvilia erneut verwenden, um diese Datei neu zu verbinden.",
        ["notify-upload-failed-title"] = "Hochladen fehlgeschlagen",
        ["notify-loopback-failed"] = "Kein Listen auf 127.0.0.1:17891. Eine andere Instanz von LanreTia läuft möglicherweise bereits.",
        ["alert-connect-title"] = "{0} mit LanreTia verbinden?",
        ["alert-allow-title"] = "{0} erlauben, Dateien zu öffnen?",
        ["alert-site-body"] = "Diese Website möchte LanreTia verwenden, um Dateien auf diesem Computer herunterzuladen und zu öffnen.",
        ["alert-deny"] = "Ablehnen",
        ["alert-connect"] = "Verbinden",
        ["alert-allow"] = "Erlauben",
        ["alert-discard-title"] = "Lokale Kopie verwerfen?",
        ["alert-discard-body"] = "Dadurch wird die zwischengespeicherte Datei gelöscht. Nicht gespeicherte Änderungen gehen verloren.",
        ["alert-discard"] = "Verwerfen",
        ["alert-cancel"] = "Abbrechen",
        ["menu-counts"] = "Offen: {0}   Wiederherstellung: {1}",
        ["menu-open-sessions"] = "Offene Sitzungen",
        ["menu-needs-recovery"] = "Wiederherstellung nötig",
        ["menu-settings"] = "Einstellungen…",
        ["menu-quit"] = "LanreTia beenden",
        ["menu-show-in-folder"] = "Im Ordner zeigen",
        ["menu-open-local-file"] = "Lokale Datei öffnen",
        ["menu-save-copy"] = "Kopie speichern…",
        ["menu-retry-upload"] = "Hochladen wiederholen",
        ["menu-discard"] = "Verwerfen…",
        ["menu-session-title"] = "{0} — {1} ({2})",
        ["status-open"] = "offen",
        ["status-uploaded"] = "hochgeladen",
        ["status-needs-ticket"] = "Ticket nötig",
        ["status-conflict"] = "Konflikt",
        ["status-error"] = "Fehler",
        ["status-dirty"] = "geändert",
        ["error-invalid-launch-url"] = "Ungültige Start-URL: {0}",
        ["error-invalid-file-url"] = "Ungültige Datei-URL: {0}",
        ["error-unauthorized"] = "Ticket abgelaufen",
        ["error-locked-by"] = "Gesperrt von {0}",
        ["error-locked-other"] = "Ein anderer Client hält die Sperre",
        ["error-conflict"] = "Konflikt",
        ["error-precondition"] = "Server-Revision hat sich geändert",
        ["error-http"] = "HTTP {0} {1}",
        ["error-unreadable"] = "Datei nicht lesbar",
        ["error-io"] = "{0}",
        ["error-insecure-origin"] = "Unsichere Herkunft: {0}",
        ["error-unsigned-config"] = "Galvilia-Konfigurationssignatur fehlt oder ist ungültig",
        ["error-origin-denied"] = "Herkunft nicht erlaubt: {0}",
        ["settings-title"] = "Einstellungen",
        ["settings-allowed-sites"] = "Erlaubte Websites",
        ["settings-allowed-hint"] = "Eine Website pro Zeile, zum Beispiel https://app.example",
        ["settings-managed-sites"] = "Verwaltete Websites",
        ["settings-none"] = "Keine",
        ["settings-prompt"] = "Vor dem Vertrauen einer neuen Website nachfragen",
        ["settings-prompt-hint"] = "Wenn deaktiviert, sind nur die oben aufgeführten und die verwalteten Websites erlaubt.",
        ["settings-open-log"] = "Protokoll öffnen",
        ["settings-done"] = "Fertig",
    };

    private static Dictionary<string, string> Fr() => new(StringComparer.Ordinal)
    {
        ["notify-closed-title"] = "{0}",
        ["notify-closed-body"] = "Les modifications sont envoyées vers Galvilia, et le fichier est désormais disponible pour les autres.",
        ["notify-opening-title"] = "{0}",
        ["notify-opening-body"] = "Le fichier est en cours d’ouverture. Les modifications sont envoyées à l’enregistrement, et le fichier reste verrouillé jusqu’à sa fermeture.",
        ["notify-could-not-open-title"] = "Impossible d’ouvrir {0}",
        ["notify-file-not-downloaded"] = "Le fichier n’a pas été téléchargé",
        ["notify-file-locked-title"] = "Fichier verrouillé",
        ["notify-locked-by"] = "Verrouillé par {0}",
        ["notify-locked-other"] = "Un autre client détient le verrou",
        ["notify-ticket-expired-title"] = "Ticket expiré",
        ["notify-ticket-expired-body"] = "Utilisez à nouveau Modifier localement dans Galvilia.",
        ["notify-ticket-rebind-body"] = "Utilisez à nouveau Modifier localement dans Galvilia pour rattacher ce fichier.",
        ["notify-upload-failed-title"] = "Échec de l’envoi",
        ["notify-loopback-failed"] = "Impossible d’écouter 127.0.0.1:17891. Une autre copie de LanreTia est peut-être déjà en cours.",
        ["alert-connect-title"] = "Connecter {0} à LanreTia\u00A0?",
        ["alert-allow-title"] = "Autoriser {0} à ouvrir des fichiers\u00A0?",
        ["alert-site-body"] = "Ce site souhaite utiliser LanreTia pour télécharger et ouvrir des fichiers sur cet ordinateur.",
        ["alert-deny"] = "Refuser",
        ["alert-connect"] = "Connecter",
        ["alert-allow"] = "Autoriser",
        ["alert-discard-title"] = "Supprimer la copie locale\u00A0?",
        ["alert-discard-body"] = "Cela supprime le fichier en cache. Les modifications non enregistrées seront perdues.",
        ["alert-discard"] = "Supprimer",
        ["alert-cancel"] = "Annuler",
        ["menu-counts"] = "Ouverts\u00A0: {0}   Récupération\u00A0: {1}",
        ["menu-open-sessions"] = "Sessions ouvertes",
        ["menu-needs-recovery"] = "Récupération nécessaire",
        ["menu-settings"] = "Réglages…",
        ["menu-quit"] = "Quitter LanreTia",
        ["menu-show-in-folder"] = "Afficher dans le dossier",
        ["menu-open-local-file"] = "Ouvrir le fichier local",
        ["menu-save-copy"] = "Enregistrer une copie…",
        ["menu-retry-upload"] = "Réessayer l’envoi",
        ["menu-discard"] = "Supprimer…",
        ["menu-session-title"] = "{0} — {1} ({2})",
        ["status-open"] = "ouvert",
        ["status-uploaded"] = "envoyé",
        ["status-needs-ticket"] = "ticket requis",
        ["status-conflict"] = "conflit",
        ["status-error"] = "erreur",
        ["status-dirty"] = "modifié",
        ["error-invalid-launch-url"] = "URL de lancement invalide\u00A0: {0}",
        ["error-invalid-file-url"] = "URL de fichier invalide\u00A0: {0}",
        ["error-unauthorized"] = "Ticket expiré",
        ["error-locked-by"] = "Verrouillé par {0}",
        ["error-locked-other"] = "Un autre client détient le verrou",
        ["error-conflict"] = "Conflit",
        ["error-precondition"] = "La révision du serveur a changé",
        ["error-http"] = "HTTP {0} {1}",
        ["error-unreadable"] = "Fichier illisible",
        ["error-io"] = "{0}",
        ["error-insecure-origin"] = "Origine non sécurisée\u00A0: {0}",
        ["error-unsigned-config"] = "Signature de configuration Galvilia manquante ou invalide",
        ["error-origin-denied"] = "Origine non autorisée\u00A0: {0}",
        ["settings-title"] = "Réglages",
        ["settings-allowed-sites"] = "Sites autorisés",
        ["settings-allowed-hint"] = "Un site par ligne, par exemple https://app.example",
        ["settings-managed-sites"] = "Sites gérés",
        ["settings-none"] = "Aucun",
        ["settings-prompt"] = "Demander avant de faire confiance à un nouveau site",
        ["settings-prompt-hint"] = "Si cette option est désactivée, seuls les sites listés ci-dessus et les sites gérés sont autorisés.",
        ["settings-open-log"] = "Ouvrir le journal",
        ["settings-done"] = "Terminé",
    };

    /// <summary>
    /// Italian table, with the same key set as De and Fr; its missing keys also resolve to English
    /// through T.
    /// </summary>
    private static Dictionary<string, string> It() => new(StringComparer.Ordinal)
    {
        ["notify-closed-title"] = "{0}",
        ["notify-closed-body"] = "Le modifiche sono caricate su Galvilia e il file è ora disponibile per gli altri.",
        ["notify-opening-title"] = "{0}",
        ["notify-opening-body"] = "Il file è in apertura. Le modifiche vengono caricate al salvataggio e il file resta bloccato fino alla chiusura.",
        ["notify-could-not-open-title"] = "Impossibile aprire {0}",
        ["notify-file-not-downloaded"] = "Il file non è stato scaricato",
        ["notify-file-locked-title"] = "File bloccato",
        ["notify-locked-by"] = "Bloccato da {0}",
        ["notify-locked-other"] = "Un altro client detiene il blocco",
        ["notify-ticket-expired-title"] = "Ticket scaduto",
        ["notify-ticket-expired-body"] = "Usa di nuovo Modifica in locale in Galvilia.",
        ["notify-ticket-rebind-body"] = "Usa di nuovo Modifica in locale in Galvilia per ricollegare questo file.",
        ["notify-upload-failed-title"] = "Caricamento non riuscito",
        ["notify-loopback-failed"] = "Impossibile ascoltare su 127.0.0.1:17891. Un’altra copia di LanreTia potrebbe già essere in esecuzione.",
        ["alert-connect-title"] = "Connettere {0} a LanreTia?",
        ["alert-allow-title"] = "Consentire a {0} di aprire file?",
        ["alert-site-body"] = "Questo sito vuole usare LanreTia per scaricare e aprire file su questo computer.",
        ["alert-deny"] = "Nega",
        ["alert-connect"] = "Connetti",
        ["alert-allow"] = "Consenti",
        ["alert-discard-title"] = "Eliminare la copia locale?",
        ["alert-discard-body"] = "Questo elimina il file in cache. Le modifiche non salvate andranno perse.",
        ["alert-discard"] = "Elimina",
        ["alert-cancel"] = "Annulla",
        ["menu-counts"] = "Aperti: {0}   Ripristino: {1}",
        ["menu-open-sessions"] = "Sessioni aperte",
        ["menu-needs-recovery"] = "Ripristino necessario",
        ["menu-settings"] = "Impostazioni…",
        ["menu-quit"] = "Esci da LanreTia",
        ["menu-show-in-folder"] = "Mostra nella cartella",
        ["menu-open-local-file"] = "Apri file locale",
        ["menu-save-copy"] = "Salva una copia…",
        ["menu-retry-upload"] = "Riprova caricamento",
        ["menu-discard"] = "Elimina…",
        ["menu-session-title"] = "{0} — {1} ({2})",
        ["status-open"] = "aperto",
        ["status-uploaded"] = "caricato",
        ["status-needs-ticket"] = "ticket necessario",
        ["status-conflict"] = "conflitto",
        ["status-error"] = "errore",
        ["status-dirty"] = "modificato",
        ["error-invalid-launch-url"] = "URL di avvio non valido: {0}",
        ["error-invalid-file-url"] = "URL del file non valido: {0}",
        ["error-unauthorized"] = "Ticket scaduto",
        ["error-locked-by"] = "Bloccato da {0}",
        ["error-locked-other"] = "Un altro client detiene il blocco",
        ["error-conflict"] = "Conflitto",
        ["error-precondition"] = "La revisione sul server è cambiata",
        ["error-http"] = "HTTP {0} {1}",
        ["error-unreadable"] = "File non leggibile",
        ["error-io"] = "{0}",
        ["error-insecure-origin"] = "Origine non sicura: {0}",
        ["error-unsigned-config"] = "Firma di configurazione Galvilia mancante o non valida",
        ["error-origin-denied"] = "Origine non consentita: {0}",
        ["settings-title"] = "Impostazioni",
        ["settings-allowed-sites"] = "Siti consentiti",
        ["settings-allowed-hint"] = "Un sito per riga, ad esempio https://app.example",
        ["settings-managed-sites"] = "Siti gestiti",
        ["settings-none"] = "Nessuno",
        ["settings-prompt"] = "Chiedi prima di fidarti di un nuovo sito",
        ["settings-prompt-hint"] = "Se disattivato, sono consentiti solo i siti elencati sopra e i siti gestiti.",
        ["settings-open-log"] = "Apri registro",
        ["settings-done"] = "Fine",
    };
}
