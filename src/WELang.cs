/*
 * Translates the game's interface text into English, French, Spanish, Russian, Thai or Brazilian
 * Portuguese. The chosen language is an index into the parallel Names and Codes arrays; Lang reads
 * it lazily from PlayerPrefs and writes it back when set. T turns its input into an English form,
 * using en when it is one of the listed French labels, then looks that form up in tr for French,
 * Spanish and Russian or in tr2 for Thai and Portuguese, keeping English when nothing is found.
 * The static constructor fills every table once: E calls first, then Extra's X calls, then
 * LoadingTips.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// Traduction des textes du jeu dans la langue choisie par le joueur.
public static class WELang
{
    /// <summary>
    /// Labels for the language picker. Position i names the language whose code is Codes[i], and
    /// that same i is what lang stores, so both arrays must keep the same length and order. T also
    /// relies on this order: index 0 is English, 1 to 3 read the three slots of tr, and 4 and 5
    /// read the two slots of tr2.
    /// </summary>
    public static readonly string[] Names = { "English", "Français", "Español", "Русский", "ไทย", "Português (BR)" };
    /// <summary>
    /// What PlayerPrefs stores under "we.lang" is the code, not the index, so a saved choice is
    /// found again by its code. The position of each code still decides which translation slot T
    /// reads, so moving a code here without changing T's slot arithmetic would make that language
    /// show another language's text.
    /// </summary>
    private static readonly string[] Codes = { "en", "fr", "es", "ru", "th", "pt" };
    /// <summary>
    /// Cached index of the current language. -1 means it has not been read yet, which makes the
    /// Lang getter fetch it from PlayerPrefs on first use. After that it always holds a value from
    /// 0 to Codes.Length - 1.
    /// </summary>
    private static int lang = -1;
    /// Mis a true a chaque changement de langue.
    public static bool Changed;

    /// <summary>
    /// Current language as an index into Names and Codes. Reading it never returns a negative
    /// value. Writing it saves the choice at once and raises Changed.
    /// </summary>
    public static int Lang
    {
        get
        {
            // Only the first read goes to PlayerPrefs. Once lang holds 0 or more, the cached value
            // is returned, so a later change made to "we.lang" through PlayerPrefs directly is not
            // picked up by this class.
            if (lang < 0)
            {
                // GetString returns "en" when the key was never saved, and IndexOf finds it at 0.
                // A saved code is matched exactly, case included: "fr" gives 1, while "FR" or a
                // code that is no longer in the array gives -1.
                lang = Array.IndexOf(Codes, PlayerPrefs.GetString("we.lang", "en"));
                // Any unrecognised saved code falls back to English. Without this, the -1 sentinel
                // would stay in place: every later read would retry PlayerPrefs, and T would index
                // its translation arrays with a negative slot and throw.
                if (lang < 0) lang = 0;
            }
            return lang;
        }
        // Setting the language, even to the one already chosen, stores it again and raises
        // Changed.
        set
        {
            // Out-of-range values are clamped instead of rejected. For example, 9 becomes 5
            // (Portuguese) and -3 becomes 0 (English). This keeps every index T computes inside
            // its arrays.
            lang = Mathf.Clamp(value, 0, Codes.Length - 1);
            // Stores the code rather than the index, which is what the getter looks up on the next
            // launch.
            PlayerPrefs.SetString("we.lang", Codes[lang]);
            // Writes the preferences to storage now instead of leaving it to Unity's save when the
            // application quits, so the choice survives a crash or a forced close.
            PlayerPrefs.Save();
            // Set on every assignment. Nothing in this class clears it, so it stays true until
            // other code sets it back to false.
            Changed = true;
        }
    }
    // Compatibilité : l'ancien nom « français oui/non ».
    public static bool French { get { return Lang == 1; } set { Lang = value ? 1 : 0; } }

    // Le thaï et le portugais du Brésil ont leur propre dictionnaire :
    // chaque texte anglais y a ses deux traductions.
    private static readonly Dictionary<string, string[]> tr2 =
        new Dictionary<string, string[]>();

    // Traductions française, espagnole et russe de chaque texte anglais.
    private static readonly Dictionary<string, string[]> tr =
        new Dictionary<string, string[]>();
    /// <summary>
    /// Registers the French, Spanish and Russian forms of one English text, in that order, which is
    /// the slot order T reads as Lang minus 1. Writing through the indexer means that registering
    /// the same English text again replaces the earlier forms instead of throwing. No form may be
    /// null, because T reads its Length. An empty string makes T fall back to English for that one
    /// language.
    /// </summary>
    private static void E(string e, string fr, string es, string ru)
    { tr[e] = new[] { fr, es, ru }; }

    /// <summary>
    /// Lets French labels be passed to T. Each key is a French label and each value is the English
    /// key that tr and tr2 use. This collection initializer calls Add, so two identical keys would
    /// throw while the class is initialised, and every use of WELang would then fail. Keys match
    /// exactly, so "FEU" and "FEU " (with a trailing space) are separate entries that both lead to
    /// "FIRE". Several labels can share one value: "DESC." and "SORTIR" both give "EXIT".
    /// </summary>
    private static readonly Dictionary<string, string> en =
        new Dictionary<string, string>
    {
        { "FEU","FIRE" },{ "PRÊT","READY" },{ "LEVER","RAISE" },{ "FEU ","FIRE" },{ "COURIR","SPRINT" },{ "SAUT","JUMP" },
        { "ACCR.","CROUCH" },{ "VISER","AIM" },{ "RECH.","RELOAD" },{ "UTILISER","USE" },
        { "GRENADE","GRENADE" },{ "CARTE","MAP" },{ "TIR B","FIRE MODE" },
        { "PANSEMENT 4","MEDIC" },{ "LAMPE","LIGHT" },{ "EMOTE","EMOTE" },{ "CAM","CAM" },{ "SAC","BAG" },
        { "PELLE","SHOVEL" },{ "DRONE X","DRONE" },{ "CONNECT","CONNECT" },
        { "RENDRE","SURRENDER" },{ "REC","REC" },{ "VN","NVG" },
        { "SOUFFLE","BREATH" },{ "RAPIDE","FAST" },{ "TURBO","TURBO" },{ "DESC. Q","EXIT Q" },
        { "DESC.","EXIT" },{ "MONTER E","ENTER E" },{ "MONTER","ENTER" },{ "SORTIR","EXIT" },
        { "PRENDRE F","TAKE F" },{ "SUIVRE C","FOLLOW C" },
        { "MODE N","MODE N" },
        { "EXPLOSER","DETONATE" },{ "MONTÉE","UP" },{ "DESCENTE","DOWN" },
        { "CAM ▲","CAM ▲" },{ "CAM ▼","CAM ▼" },{ "LÂCHER X","DROP X" },{ "FERMER","CLOSE" },
        { "CALIB. MANETTE","CALIBRATE PAD" },
        { "SENSI -","SENS -" },{ "SENSI +","SENS +" },
        { "R recharger","R reload" },{ "E utiliser","E use" },{ "4 pansement","4 bandage" },
        { "K caméra","K camera" },{ "ESPACE","SPACE" },{ "RÉAPPARAÎTRE","RESPAWN" },{ "SCOTCH ARME","GUN TAPE" },
        { "Sensibilité : ","Sensitivity: " },{ "LANGUE : FRANÇAIS","LANGUAGE: ENGLISH" },
        { "Toucher : sélectionner  •  Double-toucher : prendre le contrôle  •  2 doigts : tourner / zoomer",
          "Tap: select  •  Double tap: take control  •  2 fingers: turn / zoom" },
    };

    /// <summary>
    /// Runs once, before any WELang member is first used, and after the field initialisers have
    /// created tr, tr2 and en, so E can write into tr right away. Each E call adds one English text
    /// with its French, Spanish and Russian forms; Extra adds the Thai and Portuguese forms
    /// afterwards. Each English string here must match, character for character, either what a
    /// caller passes to T or a value in en.
    /// </summary>
    static WELang()
    {
        // Boutons de l'écran de jeu.
        E("FIRE", "FEU", "FUEGO", "ОГОНЬ");
        // The French "PRÊT" is also a key in en that leads back to "READY", so this label reaches
        // the same entry whether it is passed in English or in French.
        E("READY", "PRÊT", "LISTO", "ГОТОВ");
        // "RAISE" and "UP" share the same Russian form but remain separate entries, because T
        // looks up the English text and never the translation.
        E("RAISE", "LEVER", "ALZAR", "ВВЕРХ");
        E("SPRINT", "COURIR", "CORRER", "БЕГ");
        E("JUMP", "SAUT", "SALTAR", "ПРЫЖОК");
        // The French form here is the abbreviation "ACCR.", which is also the en key for "CROUCH".
        // In French mode, T("CROUCH") therefore gives "ACCR.", and T("ACCR.") comes back
        // unchanged.
        E("CROUCH", "ACCR.", "AGACHAR", "ПРИСЕСТЬ");
        E("AIM", "VISER", "APUNTAR", "ПРИЦЕЛ");
        // Worked example with Lang 2 (Spanish): T("RECH.") finds "RELOAD" in en, then reads slot 1
        // of this entry and returns "RECARGAR".
        E("RELOAD", "RECH.", "RECARGAR", "ПЕРЕЗАР.");
        E("USE", "UTILISER", "USAR", "ИСП.");
        E("GRENADE", "GRENADE", "GRANADA", "ГРАНАТА");
        E("MAP", "CARTE", "MAPA", "КАРТА");
        // The French "TIR B" is the same string as the en key that maps back to "FIRE MODE", so
        // French-to-English and English-to-French agree for this button.
        E("FIRE MODE", "TIR B", "MODO", "РЕЖИМ");
        E("BANDAGE", "PANSEMENT", "VENDAJE", "БИНТ");
        E("LIGHT", "LAMPE", "LINTERNA", "ФОНАРЬ");
        E("EMOTE", "EMOTE", "GESTO", "ЖЕСТ");
        E("BREATH", "SOUFFLE", "RESPIRAR", "ДЫХАНИЕ");
        E("BAG", "SAC", "MOCHILA", "РЮКЗАК");
        E("SHOVEL", "PELLE", "PALA", "ЛОПАТА");
        E("DRONE", "DRONE", "DRON", "ДРОН");
        E("CONNECT", "CONNECT", "CONECTAR", "СВЯЗЬ");
        // In French mode a known French label is returned as it was passed. So "RENDRE" from en
        // shows as "RENDRE", while the English "SURRENDER" shows as the "SE RENDRE" given here.
        E("SURRENDER", "SE RENDRE", "RENDIRSE", "СДАТЬСЯ");
        // The en key "VN" maps to this entry. T("VN") gives "NVG" with Lang 0 and the Russian form
        // with Lang 3.
        E("NVG", "VN", "VN", "ПНВ");
        E("FAST", "RAPIDE", "RÁPIDO", "БЫСТРО");
        // Both "DESC." and "SORTIR" resolve here through en, so either French exit label reaches
        // the same Spanish and Russian text.
        E("EXIT", "SORTIR", "SALIR", "ВЫЙТИ");
        // Lookups compare whole strings, so "MONTER E" in en leads to the separate key "ENTER E"
        // and not to this entry.
        E("ENTER", "MONTER", "SUBIR", "СЕСТЬ");
        E("DETONATE", "EXPLOSER", "DETONAR", "ПОДРЫВ");
        // The en key "MONTÉE" points here. The accent is part of the key, so an unaccented
        // "MONTEE" would match nothing and come back unchanged.
        E("UP", "MONTÉE", "SUBIR", "ВВЕРХ");
        E("DOWN", "DESCENTE", "BAJAR", "ВНИЗ");
        // The letter X belongs to the text in every language, so the caller must pass "DROP X"
        // whole for it to match.
        E("DROP X", "LÂCHER X", "SOLTAR X", "СБРОС X");
        E("CLOSE", "FERMER", "CERRAR", "ЗАКРЫТЬ");
        E("RESPAWN", "RÉAPPARAÎTRE", "REAPARECER", "ВОЗРОДИТЬСЯ");
        E("GUN TAPE", "SCOTCH ARME", "CINTA ARMA", "ЛЕНТА НА ОРУЖИИ");
        // The trailing space is part of the key, and each translation keeps its own spacing, such
        // as the French space before the colon. T matches whole strings only, so this prefix has
        // to be translated on its own before a value is appended to it.
        E("Sensitivity: ", "Sensibilité : ", "Sensibilidad: ", "Чувствительность: ");
        // Each translation names its own language, so the text shown for this key names the
        // language currently in use. With Lang 0 the English key itself is shown.
        E("LANGUAGE: ENGLISH", "LANGUE : FRANÇAIS", "IDIOMA: ESPAÑOL", "ЯЗЫК: РУССКИЙ");
        // Matched as one exact string, including the bullet characters and the double spaces
        // around them. Changing any of these, either here or where the text is passed in, breaks
        // the match, and the text is then shown as written.
        E("Tap: select  •  Double tap: take control  •  2 fingers: turn / zoom", "Toucher : sélectionner  •  Double-toucher : prendre le contrôle  •  2 doigts : tourner / zoomer", "Toca: elegir  •  Doble toque: tomar el control  •  2 dedos: girar / zoom", "Касание: выбрать  •  Двойное: взять управление  •  2 пальца: поворот / зум");
        // Menu principal
        E("Play online", "Jouer en ligne", "Jugar en línea", "Играть онлайн");
        E("Ukraine vs Russia · live war", "Ukraine vs Russie · guerre en direct", "Ucrania vs Rusia · guerra en vivo", "Украина против России · война онлайн");
        // LoadingTips registers this text again with the same forms. Since E writes through the
        // indexer, that later call simply replaces these values.
        E("Offline", "Hors ligne", "Sin conexión", "Офлайн");
        E("Solo with bots · LAN", "Solo avec bots · LAN", "Solo con bots · LAN", "Один с ботами · LAN");
        E("Armory", "Armurerie", "Armería", "Арсенал");
        E("Weapons · uniform", "Armes · tenue", "Armas · uniforme", "Оружие · форма");
        // Keys are compared with case, so "Settings" here and "SETTINGS" in the settings section
        // are two entries, each with its own translations.
        E("Settings", "Réglages", "Ajustes", "Настройки");
        E("Graphics · controls", "Graphismes · contrôles", "Gráficos · controles", "Графика · управление");
        E("Get VIP", "Devenir VIP", "Hazte VIP", "Стать VIP");
        E("Support the game", "Soutenir le jeu", "Apoya el juego", "Поддержать игру");
        E("Discord", "Discord", "Discord", "Discord");
        E("Quit", "Quitter", "Salir", "Выход");
        E("Quests", "Quêtes", "Misiones", "Задания");
        // Réglages
        E("SETTINGS", "RÉGLAGES", "AJUSTES", "НАСТРОЙКИ");
        E("SOUND", "SON", "SONIDO", "ЗВУК");
        E("CONTROLS", "CONTRÔLES", "CONTROLES", "УПРАВЛЕНИЕ");
        E("GRAPHICS", "GRAPHISMES", "GRÁFICOS", "ГРАФИКА");
        E("Reset all", "Tout remettre", "Restablecer", "Сбросить всё");
        E("Back", "Retour", "Volver", "Назад");
        // "OFF" and "ON" are separate from the mixed-case "Off" further down, which carries
        // different French and Spanish wording. The case the caller passes chooses which wording
        // appears.
        E("OFF", "NON", "NO", "ВЫКЛ");
        E("ON", "OUI", "SÍ", "ВКЛ");
        E("Language", "Langue", "Idioma", "Язык");
        // A setting's name and its one-sentence description are two separate entries. The
        // description, full stop included, is a key in its own right.
        E("The language of the game menus, buttons and messages.", "La langue des menus, des boutons et des messages du jeu.", "El idioma de los menús, botones y mensajes del juego.", "Язык меню, кнопок и сообщений игры.");
        E("Master volume", "Volume général", "Volumen general", "Общая громкость");
        E("Everything at once.", "Tout à la fois.", "Todo a la vez.", "Всё сразу.");
        E("Battle sounds", "Sons du combat", "Sonidos de combate", "Звуки боя");
        E("Gunfire, explosions and hits.", "Tirs, explosions et impacts.", "Disparos, explosiones e impactos.", "Выстрелы, взрывы и попадания.");
        E("Footsteps", "Bruits de pas", "Pasos", "Шаги");
        E("Boots on mud, wood, concrete and metal.", "Bottes sur la boue, le bois, le béton et le métal.", "Botas sobre barro, madera, hormigón y metal.", "Сапоги по грязи, дереву, бетону и металлу.");
        E("Interface sounds", "Sons de l'interface", "Sonidos de la interfaz", "Звуки интерфейса");
        E("Clicks and signals of the menus.", "Clics et signaux des menus.", "Clics y señales de los menús.", "Щелчки и сигналы меню.");
        E("Look sensitivity", "Sensibilité de la vue", "Sensibilidad de la vista", "Чувствительность обзора");
        E("How fast the view turns.", "La vitesse à laquelle la vue tourne.", "Lo rápido que gira la vista.", "Как быстро поворачивается обзор.");
        E("Aiming sensitivity", "Sensibilité en visée", "Sensibilidad al apuntar", "Чувствительность прицела");
        // The wording of each translation may differ from the English as long as the key itself
        // stays exactly as passed in.
        E("The view turning while aiming, against the normal speed.", "La vue en visant, par rapport à la vitesse normale.", "La vista al apuntar, respecto a la velocidad normal.", "Поворот обзора при прицеливании относительно обычной скорости.");
        E("Invert look", "Inverser la vue", "Invertir la vista", "Инверсия обзора");
        E("Pushing forward looks down.", "Pousser vers l'avant fait regarder en bas.", "Empujar hacia delante mira abajo.", "Вперёд — взгляд вниз.");
        E("Field of view", "Champ de vision", "Campo de visión", "Поле зрения");
        E("How wide the view is.", "La largeur de la vue.", "Lo ancha que es la vista.", "Ширина обзора.");
        E("Toggle aim", "Viser en un appui", "Apuntar con un toque", "Прицел по нажатию");
        // The button names quoted in these sentences (VISER, APUNTAR, ПРИЦЕЛ) are the same words
        // given for AIM above, so the help text names the label the button shows. They are plain
        // text, though, so changing AIM's translation does not change them.
        E("Tap AIM once to aim and again to stop (off: hold the button).", "Un appui sur VISER pour viser, un autre pour arrêter (non : rester appuyé).", "Toca APUNTAR para apuntar y otra vez para dejar (no: mantener pulsado).", "Нажмите ПРИЦЕЛ, чтобы целиться, и ещё раз, чтобы перестать (выкл: удерживать).");
        E("Toggle crouch", "S'accroupir en un appui", "Agacharse con un toque", "Присед по нажатию");
        // As with the aim help, the quoted ACCR. and AGACHAR repeat the CROUCH translations as
        // plain text.
        E("Tap CROUCH to crouch and again to stand (off: hold the button).", "Un appui sur ACCR. pour s'accroupir, un autre pour se relever (non : rester appuyé).", "Toca AGACHAR para agacharte y otra vez para levantarte (no: mantener pulsado).", "Нажмите ПРИСЕСТЬ, чтобы присесть, и ещё раз, чтобы встать (выкл: удерживать).");
        E("Toggle sprint", "Courir en un appui", "Correr con un toque", "Бег по нажатию");
        E("Tap SPRINT to run until you stop (off: hold the button).", "Un appui sur COURIR pour courir jusqu'à l'arrêt (non : rester appuyé).", "Toca CORRER para correr hasta que pares (no: mantener pulsado).", "Нажмите БЕГ, чтобы бежать до остановки (выкл: удерживать).");
        E("Toggle lean", "Se pencher en un appui", "Asomarse con un toque", "Наклон по нажатию");
        E("Tap LEAN to lean and again to stand straight (off: hold the button). On PC: mouse side buttons.", "Un appui sur LEAN pour se pencher, un autre pour se redresser (non : rester appuyé). Sur PC : boutons latéraux de la souris.", "Toca LEAN para asomarte y otra vez para enderezarte (no: mantener pulsado). En PC: botones laterales del ratón.", "Нажмите LEAN, чтобы наклониться, и ещё раз, чтобы выпрямиться (выкл: удерживать). На ПК: боковые кнопки мыши.");
        // Page Graphismes
        E("Advanced sliders", "Réglages avancés (curseurs)", "Ajustes avanzados (deslizadores)", "Расширенные ползунки");
        E("Set every graphics value yourself with sliders (replaces the performance mode below).", "Régler chaque valeur graphique au curseur (remplace le mode performance ci-dessous).", "Ajusta cada valor gráfico con deslizadores (sustituye al modo de rendimiento de abajo).", "Настройте каждую графическую величину ползунком (заменяет режим производительности ниже).");
        E("View distance", "Distance de vue", "Distancia de visión", "Дальность обзора");
        // Two descriptions of view distance are registered here, one general and one that mentions
        // weak phones. Whichever sentence the caller passes is looked up as it stands, so each
        // needs its own entry. The same applies to the grass and frame-rate pairs below.
        E("How far you see. Shorter = much smoother (fog hides the edge).", "Jusqu'où l'on voit. Plus court = bien plus fluide (le brouillard cache le bord).", "Hasta dónde ves. Más corto = mucho más fluido (la niebla oculta el borde).", "Как далеко видно. Короче = гораздо плавнее (туман скрывает край).");
        E("How far you see. Shorter = much smoother on weak phones (fog hides the edge).", "Jusqu'où l'on voit. Plus court = bien plus fluide sur les petits téléphones (le brouillard cache le bord).", "Hasta dónde ves. Más corto = mucho más fluido en móviles débiles (la niebla oculta el borde).", "Как далеко видно. Короче = гораздо плавнее на слабых телефонах (туман скрывает край).");
        E("Render resolution", "Résolution du rendu", "Resolución de renderizado", "Разрешение рендера");
        E("Pixels drawn, as a share of your screen. Lower = smoother, a little blurrier.", "Pixels calculés, en part de l'écran. Plus bas = plus fluide, un peu plus flou.", "Píxeles dibujados, en parte de tu pantalla. Más bajo = más fluido, algo más borroso.", "Доля пикселей экрана. Ниже = плавнее, немного размытее.");
        E("Grass", "Herbe", "Hierba", "Трава");
        E("Grass distance", "Distance de l'herbe", "Distancia de la hierba", "Дальность травы");
        E("Grass around you. Off or near = big gain on weak phones.", "L'herbe autour de vous. Aucune ou proche = gros gain sur les petits téléphones.", "La hierba a tu alrededor. Sin o cerca = gran mejora en móviles débiles.", "Трава вокруг. Выкл или рядом = большой выигрыш на слабых телефонах.");
        // The digit 0 in the key is matched like any other character, so it must appear in the
        // same place in the string passed to T.
        E("Grass around you. 0 = no grass (big gain on weak phones).", "L'herbe autour de vous. 0 = pas d'herbe (gros gain sur les petits téléphones).", "La hierba a tu alrededor. 0 = sin hierba (gran mejora en móviles débiles).", "Трава вокруг. 0 = без травы (большой выигрыш на слабых телефонах).");
        E("Shadow distance", "Distance des ombres", "Distancia de sombras", "Дальность теней");
        E("How far shadows are drawn. 0 = no shadows (big gain).", "Jusqu'où les ombres sont dessinées. 0 = pas d'ombres (gros gain).", "Hasta dónde se dibujan las sombras. 0 = sin sombras (gran mejora).", "Как далеко рисуются тени. 0 = без теней (большой выигрыш).");
        E("Frame rate limit", "Limite d'images/s", "Límite de FPS", "Предел FPS");
        E("The most frames a second.", "Le plus d'images par seconde.", "Máximo de imágenes por segundo.", "Максимум кадров в секунду.");
        E("The most frames a second. 30 = steady and cool on weak phones.", "Le plus d'images par seconde. 30 = stable et le téléphone chauffe moins.", "Máximo de imágenes por segundo. 30 = estable y el móvil se calienta menos.", "Максимум кадров в секунду. 30 = стабильно, телефон меньше греется.");
        E("Object detail", "Détail des objets", "Detalle de objetos", "Детализация объектов");
        E("Detail of houses, trees and soldiers in the distance.", "Détail des maisons, arbres et soldats au loin.", "Detalle de casas, árboles y soldados a lo lejos.", "Детализация домов, деревьев и солдат вдали.");
        E("Texture quality", "Qualité des textures", "Calidad de texturas", "Качество текстур");
        // Descriptions can hold parentheses and commas; nothing in T treats punctuation specially.
        E("Full, half or quarter size textures (less memory, fewer crashes).", "Textures entières, moitié ou quart (moins de mémoire, moins de plantages).", "Texturas completas, mitad o cuarto (menos memoria, menos cierres).", "Текстуры полные, половина или четверть (меньше памяти, меньше вылетов).");
        E("Full", "Complètes", "Completas", "Полные");
        E("Half", "Moitié", "Mitad", "Половина");
        E("Quarter", "Quart", "Cuarto", "Четверть");
        E("Effects", "Effets", "Efectos", "Эффекты");
        E("Smoke, dust and impacts on screen at the same time.", "Fumée, poussière et impacts à l'écran en même temps.", "Humo, polvo e impactos en pantalla a la vez.", "Дым, пыль и попадания на экране одновременно.");
        E("Bodies kept", "Corps gardés", "Cuerpos que quedan", "Тела на земле");
        E("Dead soldiers left on the ground.", "Soldats morts laissés au sol.", "Soldados muertos que quedan en el suelo.", "Убитые солдаты, оставшиеся на земле.");
        E("Camera shake", "Secousses de la vue", "Sacudida de cámara", "Тряска камеры");
        E("Shots and explosions shaking the view.", "Les tirs et explosions secouent la vue.", "Disparos y explosiones sacuden la vista.", "Выстрелы и взрывы трясут обзор.");
        E("Frame rate counter", "Compteur d'images/s", "Contador de FPS", "Счётчик FPS");
        E("Frames a second, in a corner.", "Images par seconde, dans un coin.", "Imágenes por segundo, en una esquina.", "Кадры в секунду в углу.");
        E("Phone performance", "Performance du téléphone", "Rendimiento del móvil", "Производительность телефона");
        E("AUTO adapts to your phone. LOW = smooth on weak phones.", "AUTO s'adapte à votre téléphone. BAS = fluide sur les petits téléphones.", "AUTO se adapta a tu móvil. BAJO = fluido en móviles débiles.", "АВТО подстраивается под телефон. НИЗКО = плавно на слабых телефонах.");
        E("Auto (detect my phone)", "Auto (détecter mon téléphone)", "Auto (detectar mi móvil)", "Авто (определить телефон)");
        E("Low (weak phones, smooth)", "Bas (petits téléphones, fluide)", "Bajo (móviles débiles, fluido)", "Низко (слабые телефоны, плавно)");
        E("Medium", "Moyen", "Medio", "Средне");
        E("High", "Haut", "Alto", "Высоко");
        E("Auto (from mode)", "Auto (selon le mode)", "Auto (según el modo)", "Авто (по режиму)");
        // The mixed-case "Off" translates to "Aucune" in French, while the upper-case "OFF" gives
        // "NON".
        E("Off", "Aucune", "No", "Выкл");
        E("All", "Toute", "Toda", "Вся");
        E("Max", "Max", "Máx", "Макс");
        // The distance in metres is part of the text in every language. A different distance needs
        // a new entry, not a change made only in the caller.
        E("Near (15 m)", "Proche (15 m)", "Cerca (15 m)", "Рядом (15 м)");
        E("Medium (40 m)", "Moyenne (40 m)", "Media (40 m)", "Средне (40 м)");
        E("Far (80 m)", "Loin (80 m)", "Lejos (80 m)", "Далеко (80 м)");
        E("Graphics quality", "Qualité graphique", "Calidad gráfica", "Качество графики");
        E("The overall level of detail.", "Le niveau de détail général.", "El nivel general de detalle.", "Общий уровень детализации.");
        E("Shadows", "Ombres", "Sombras", "Тени");
        E("How far off shadows are drawn (far costs frames).", "Jusqu'où les ombres sont dessinées (loin coûte des images/s).", "Hasta dónde se dibujan las sombras (lejos cuesta FPS).", "Как далеко рисуются тени (далеко = меньше FPS).");
        E("Interface size", "Taille de l'interface", "Tamaño de la interfaz", "Размер интерфейса");
        E("The battle screens, larger or smaller.", "Les écrans de combat, plus grands ou plus petits.", "Las pantallas de combate, más grandes o más pequeñas.", "Экраны боя крупнее или мельче.");
        E("Bot difficulty (offline)", "Difficulté des bots (hors ligne)", "Dificultad de los bots (sin conexión)", "Сложность ботов (офлайн)");
        E("How well the bots aim and how fast they react.", "La précision des bots et leur vitesse de réaction.", "Lo bien que apuntan los bots y lo rápido que reaccionan.", "Как метко стреляют боты и как быстро реагируют.");
        // The difficulty names form a set of four entries; each is looked up on its own.
        E("Easy", "Facile", "Fácil", "Легко");
        E("Normal", "Normal", "Normal", "Нормально");
        E("Hard", "Difficile", "Difícil", "Сложно");
        E("Brutal", "Brutal", "Brutal", "Жестоко");
        // Multijoueur et hors ligne
        E("MULTIPLAYER", "MULTIJOUEUR", "MULTIJUGADOR", "МУЛЬТИПЛЕЕР");
        E("Ukraine against Russia: join a game, pick your side and your squad, and fight alongside the others.", "Ukraine contre Russie : rejoignez une partie, choisissez votre camp et votre escouade, et combattez avec les autres.", "Ucrania contra Rusia: únete a una partida, elige tu bando y tu escuadra y lucha junto a los demás.", "Украина против России: присоединяйтесь, выберите сторону и отряд и сражайтесь вместе.");
        E("Your nickname (required to play online)", "Votre pseudo (obligatoire pour jouer en ligne)", "Tu apodo (necesario para jugar en línea)", "Ваш ник (нужен для игры онлайн)");
        E("Game master code (optional)", "Code de maître du jeu (facultatif)", "Código de máster del juego (opcional)", "Код ведущего игры (необязательно)");
        E("Ukraine vs Russia: the persistent war on the DordaLin server.", "Ukraine vs Russie : la guerre permanente sur le serveur DordaLin.", "Ucrania vs Rusia: la guerra persistente en el servidor de DordaLin.", "Украина против России: постоянная война на сервере DordaLin.");
        E("Solo against bots, or a game with friends on the same Wi-Fi: OFFLINE in the main menu.", "Seul contre des bots, ou avec des amis sur le même Wi-Fi : HORS LIGNE dans le menu principal.", "Solo contra bots, o con amigos en el mismo Wi-Fi: SIN CONEXIÓN en el menú principal.", "Один против ботов или с друзьями в одной Wi-Fi: ОФЛАЙН в главном меню.");
        E("OFFLINE", "HORS LIGNE", "SIN CONEXIÓN", "ОФЛАЙН");
        E("No internet needed: fight the bots alone, or play with friends on the same Wi-Fi.", "Sans internet : combattez les bots seul, ou jouez avec des amis sur le même Wi-Fi.", "Sin internet: lucha solo contra los bots o juega con amigos en el mismo Wi-Fi.", "Без интернета: сражайтесь с ботами или играйте с друзьями в одной Wi-Fi.");
        // The double spaces on each side of the middle dot are part of the key and are kept in
        // each translation.
        E("SOLO  ·  CREATE A GAME WITH BOTS", "SOLO  ·  CRÉER UNE PARTIE AVEC DES BOTS", "SOLO  ·  CREAR PARTIDA CON BOTS", "ОДИН  ·  ИГРА С БОТАМИ");
        E("Same game as online, on your phone: choose the map and the bots, then deploy as a soldier. Friends on your Wi-Fi can join.", "Le même jeu qu'en ligne, sur votre téléphone : choisissez la carte et les bots, puis apparaissez en soldat. Vos amis sur votre Wi-Fi peuvent rejoindre.", "El mismo juego que en línea, en tu móvil: elige el mapa y los bots y despliégate. Tus amigos en tu Wi-Fi pueden unirse.", "Та же игра, что онлайн, на вашем телефоне: выберите карту и ботов и вступайте в бой. Друзья в вашей Wi-Fi могут присоединиться.");
        E("PLAY WITH FRIENDS  (LAN · same Wi-Fi / address)", "JOUER AVEC DES AMIS  (LAN · même Wi-Fi / adresse)", "JUGAR CON AMIGOS  (LAN · mismo Wi-Fi / dirección)", "ИГРА С ДРУЗЬЯМИ  (LAN · одна Wi-Fi / адрес)");
        E("PLAY WITH FRIENDS", "JOUER AVEC DES AMIS", "JUGAR CON AMIGOS", "ИГРА С ДРУЗЬЯМИ");
        E("SERVERS", "SERVEURS", "SERVIDORES", "СЕРВЕРЫ");
        E("REFRESH", "ACTUALISER", "ACTUALIZAR", "ОБНОВИТЬ");
        E("The war never stops: join it, pick your side and your soldier, and deploy.", "La guerre ne s'arrête jamais : rejoignez-la, choisissez votre camp et votre soldat, et partez au front.", "La guerra nunca para: únete, elige bando y soldado y despliégate.", "Война не прекращается: вступайте, выберите сторону и солдата и вперёд.");
        // The three trailing full stops are part of the key.
        E("checking...", "vérification...", "comprobando...", "проверка...");
        // Three spellings of this word are registered, "Offline", "OFFLINE" and this lower-case
        // one, each with its own translations, because case counts in the lookup.
        E("offline", "hors ligne", "desconectado", "не в сети");
        // A status phrase with a colon; the whole phrase, not just its first word, is the key.
        E("different version: update the app", "autre version : mettez l'appli à jour", "otra versión: actualiza la app", "другая версия: обновите приложение");
        E("JOIN", "REJOINDRE", "UNIRSE", "ВОЙТИ");
        E("JOIN BATTLE", "REJOINDRE LA BATAILLE", "UNIRSE A LA BATALLA", "В БОЙ");
        E("START BATTLE", "LANCER LA BATAILLE", "EMPEZAR LA BATALLA", "НАЧАТЬ БОЙ");
        E("LEAVE", "QUITTER", "SALIR", "ВЫЙТИ");
        E("Weapons and uniform: ARMORY in the main menu", "Armes et tenue : ARMURERIE dans le menu principal", "Armas y uniforme: ARMERÍA en el menú principal", "Оружие и форма: АРСЕНАЛ в главном меню");
        E("Tape colour comes from your squad (chosen in the lobby).", "La couleur du scotch vient de votre escouade (choisie dans le salon).", "El color de la cinta es el de tu escuadra (elegida en la sala).", "Цвет ленты — цвет вашего отряда (выбирается в лобби).");
        E("Connecting...", "Connexion...", "Conectando...", "Подключение...");
        // The limit of 20 is written into the text in every language, so a different number needs
        // a new entry in both tables.
        E("Team full (20 max)", "Camp complet (20 max)", "Bando lleno (20 máx.)", "Сторона заполнена (макс. 20)");
        E("The war is starting...", "La guerre commence...", "La guerra empieza...", "Война начинается...");
        E("The war begins", "La guerre commence", "Comienza la guerra", "Война начинается");
        E("A new day: the war restarts", "Nouveau jour : la guerre recommence", "Nuevo día: la guerra se reinicia", "Новый день: война начинается заново");
        E("Back to the lobby", "Retour au salon", "Vuelta a la sala", "Назад в лобби");
        // Pause, mort et déploiement
        E("PAUSE", "PAUSE", "PAUSA", "ПАУЗА");
        E("RESUME", "REPRENDRE", "CONTINUAR", "ПРОДОЛЖИТЬ");
        E("LEAVE THE BATTLE", "QUITTER LA BATAILLE", "SALIR DE LA BATALLA", "ПОКИНУТЬ БОЙ");
        E("QUIT GAME", "QUITTER LE JEU", "SALIR DEL JUEGO", "ВЫЙТИ ИЗ ИГРЫ");
        E("The war goes on while you are in this menu.", "La guerre continue pendant que vous êtes dans ce menu.", "La guerra sigue mientras estás en este menú.", "Война продолжается, пока вы в этом меню.");
        E("The battle is stopped.", "La bataille est en pause.", "La batalla está detenida.", "Бой остановлен.");
        E("YOU ARE DEAD", "VOUS ÊTES MORT", "ESTÁS MUERTO", "ВЫ УБИТЫ");
        E("CHOOSE WHERE TO DEPLOY", "CHOISISSEZ OÙ APPARAÎTRE", "ELIGE DÓNDE DESPLEGARTE", "ВЫБЕРИТЕ, ГДЕ ПОЯВИТЬСЯ");
        // "LOADING" and "Loading..." further down are different keys with their own translations.
        E("LOADING", "CHARGEMENT", "CARGANDO", "ЗАГРУЗКА");
        E("GROUND", "TERRAIN", "TERRENO", "ТЕРРИТОРИЯ");
        E("POINTS", "POINTS", "PUNTOS", "ТОЧКИ");
        // Barre d'etat dans une base.
        E("Leave the main base to shoot", "Sortez de la base pour tirer", "Sal de la base para disparar", "Покиньте базу, чтобы стрелять");
        E("Do not shoot at the enemy main base", "Ne tirez pas sur la base ennemie", "No dispares a la base enemiga", "Не стреляйте по вражеской базе");
        // The hyphen with spaces on each side belongs to the key.
        E("MAIN BASE - protected zone, leave it to fight", "BASE PRINCIPALE - zone protégée, sortez pour combattre", "BASE PRINCIPAL - zona protegida, sal para combatir", "ГЛАВНАЯ БАЗА - защищённая зона, выйдите, чтобы воевать");
        E("Enemy main base - you are not protected here", "Base ennemie - vous n'êtes pas protégé ici", "Base enemiga - aquí no estás protegido", "Вражеская база - здесь вы не защищены");
        E("Hands up: you surrender", "Mains en l'air : vous vous rendez", "Manos arriba: te rindes", "Руки вверх: вы сдаётесь");
        E("You take your weapon back", "Vous reprenez votre arme", "Recuperas tu arma", "Вы снова берёте оружие");
        // Camera casque.
        E("Helmet camera view", "Vue caméra de casque", "Vista de cámara de casco", "Вид с нашлемной камеры");
        E("Normal view", "Vue normale", "Vista normal", "Обычный вид");
        E("Recording the helmet camera (no HUD)", "Enregistrement de la caméra de casque (sans interface)", "Grabando la cámara de casco (sin interfaz)", "Запись нашлемной камеры (без интерфейса)");
        // Vision nocturne.
        E("Night vision on", "Vision nocturne allumée", "Visión nocturna activada", "ПНВ включён");
        E("Night vision off", "Vision nocturne éteinte", "Visión nocturna apagada", "ПНВ выключен");
        // The price is written into the text of every language, so changing it means changing the
        // key and all five translations.
        E("Buy night vision goggles in the Armory (1000 BRV)", "Achetez des jumelles de vision nocturne à l'Armurerie (1000 BRV)", "Compra gafas de visión nocturna en la Armería (1000 BRV)", "Купите ПНВ в Арсенале (1000 BRV)");
        // Drones, munitions et accessoires.
        E("A drone is already up", "Un drone est déjà en l'air", "Ya hay un dron en el aire", "Дрон уже в воздухе");
        E("No drones left", "Plus de drones", "No quedan drones", "Дронов не осталось");
        E("Drone up", "Drone en l'air", "Dron en el aire", "Дрон в воздухе");
        E("No magazines left - take some at a supply crate", "Plus de chargeurs - prenez-en à une caisse", "Sin cargadores - coge en una caja de suministros", "Нет магазинов - возьмите в ящике снабжения");
        E("No flashlight on this weapon - buy one in the Armory (MODS)", "Pas de lampe sur cette arme - achetez-en une à l'Armurerie (MODS)", "Esta arma no tiene linterna - compra una en la Armería (MODS)", "На этом оружии нет фонаря - купите в Арсенале (MODS)");
        E("Shovel out - press FIRE to dig, SHOVEL again to put it away", "Pelle en main - FEU pour creuser, PELLE pour la ranger", "Pala en mano - FUEGO para cavar, PALA para guardarla", "Лопата в руках - ОГОНЬ, чтобы копать, ЛОПАТА, чтобы убрать");
        E("No drone in the air - deploy one first (DRONE X)", "Aucun drone en l'air - lancez-en un (DRONE X)", "Ningún dron en el aire - despliega uno (DRON X)", "Нет дрона в воздухе - сначала запустите (ДРОН X)");
        E("Drone deployed - press CONNECT to fly it from your tablet", "Drone lancé - CONNECT pour le piloter depuis la tablette", "Dron desplegado - CONECTAR para pilotarlo desde la tableta", "Дрон запущен - СВЯЗЬ, чтобы управлять с планшета");
        E("Tablet away - drone hovering. CONNECT to fly it again", "Tablette rangée - le drone reste en l'air. CONNECT pour le reprendre", "Tableta guardada - el dron flota. CONECTAR para pilotarlo otra vez", "Планшет убран - дрон висит. СВЯЗЬ, чтобы снова управлять");
        E("No RPG grenades left", "Plus de roquettes RPG", "No quedan cohetes RPG", "Нет выстрелов РПГ");
        // These lower-case event labels are separate from any capitalised forms of the same words.
        E("enemy killed", "ennemi tué", "enemigo abatido", "враг убит");
        E("enemy killed (headshot)", "ennemi tué (tête)", "enemigo abatido (cabeza)", "враг убит (в голову)");
        E("1 minute alive", "1 minute en vie", "1 minuto con vida", "1 минута в живых");
        E("ally killed", "allié tué", "aliado abatido", "союзник убит");
        E("vehicle destroyed", "véhicule détruit", "vehículo destruido", "техника уничтожена");
        // Quêtes du jour.
        E("DAILY QUESTS", "QUÊTES DU JOUR", "MISIONES DIARIAS", "ЗАДАНИЯ ДНЯ");
        E("New quests in", "Nouvelles quêtes dans", "Nuevas misiones en", "Новые задания через");
        E("Balance", "Solde", "Saldo", "Баланс");
        E("Quest done", "Quête réussie", "Misión cumplida", "Задание выполнено");
        // Quest texts hold their counts and durations inside the string, so each variant of a
        // quest is its own entry.
        E("Get 5 headshots", "Faire 5 tirs à la tête", "Haz 5 disparos a la cabeza", "Сделайте 5 попаданий в голову");
        E("Stay alive 10 minutes in one life", "Rester en vie 10 minutes d'affilée", "Sobrevive 10 minutos en una vida", "Проживите 10 минут за одну жизнь");
        E("Get 2 kills in less than 5 minutes", "Faire 2 éliminations en moins de 5 minutes", "Consigue 2 bajas en menos de 5 minutos", "Убейте 2 врагов меньше чем за 5 минут");
        E("Kill 10 enemies", "Tuer 10 ennemis", "Abate a 10 enemigos", "Убейте 10 врагов");
        E("Kill 5 enemies", "Tuer 5 ennemis", "Abate a 5 enemigos", "Убейте 5 врагов");
        E("Capture 2 points", "Prendre 2 points", "Captura 2 puntos", "Захватите 2 точки");
        E("Capture a point", "Prendre un point", "Captura un punto", "Захватите точку");
        E("Spend 30 minutes alive on the front", "Passer 30 minutes en vie au front", "Pasa 30 minutos con vida en el frente", "Проведите 30 минут в живых на фронте");
        E("Get 3 kills in one life", "Faire 3 éliminations en une vie", "Consigue 3 bajas en una vida", "Убейте 3 врагов за одну жизнь");
        E("Get 2 headshots in one life", "Faire 2 tirs à la tête en une vie", "Haz 2 disparos a la cabeza en una vida", "2 попадания в голову за одну жизнь");
        // Armurerie.
        E("ARMORY", "ARMURERIE", "ARMERÍA", "АРСЕНАЛ");
        E("CANCEL", "ANNULER", "CANCELAR", "ОТМЕНА");
        E("NONE", "AUCUN", "NINGUNO", "НЕТ");
        // The check-mark glyph at the start is part of the key and of every translation.
        E("✔ EQUIPPED", "✔ ÉQUIPÉ", "✔ EQUIPADO", "✔ ЭКИПИРОВАНО");
        E("CONNECT WITH DISCORD", "SE CONNECTER AVEC DISCORD", "CONECTAR CON DISCORD", "ВОЙТИ ЧЕРЕЗ DISCORD");
        E("✓ Progress saved on your Discord account", "✓ Progression gardée sur votre compte Discord", "✓ Progreso guardado en tu cuenta de Discord", "✓ Прогресс сохранён в вашем аккаунте Discord");
        E("Drag to turn your soldier (360°)", "Glissez pour tourner votre soldat (360°)", "Arrastra para girar a tu soldado (360°)", "Проведите, чтобы повернуть солдата (360°)");
        E("Drag to turn the weapon", "Glissez pour tourner l'arme", "Arrastra para girar el arma", "Проведите, чтобы повернуть оружие");
        E("HOW TO GET VIP", "COMMENT DEVENIR VIP", "CÓMO SER VIP", "КАК СТАТЬ VIP");
        // The dash here is a long dash, not a hyphen, and must match exactly.
        E("SUPPLY CRATE — LOADOUT", "CAISSE — ÉQUIPEMENT", "CAJA — EQUIPAMIENTO", "ЯЩИК — СНАРЯЖЕНИЕ");
        // Noms du climat.
        E("Clear", "Dégagé", "Despejado", "Ясно");
        E("Cloudy", "Nuageux", "Nublado", "Облачно");
        E("Rain", "Pluie", "Lluvia", "Дождь");
        E("Fog", "Brouillard", "Niebla", "Туман");
        // Side names are plain entries; any text joined to them has to be translated separately,
        // because T never splits a string.
        E("UKRAINE", "UKRAINE", "UCRANIA", "УКРАИНА");
        E("RUSSIA", "RUSSIE", "RUSIA", "РОССИЯ");
        // Raccourcis clavier de l'ecran Controles.
        E("Keyboard keys", "Touches du clavier", "Teclas del teclado", "Клавиши клавиатуры");
        E("Default keys", "Touches par défaut", "Teclas por defecto", "По умолчанию");
        E("Click an action, then press the new key (Escape: cancel). Mouse side buttons work too.", "Cliquez sur une action puis appuyez sur la nouvelle touche (Échap : annuler). Les boutons latéraux de la souris marchent aussi.", "Pulsa una acción y luego la nueva tecla (Esc: cancelar). Los botones laterales del ratón también sirven.", "Нажмите на действие, затем новую клавишу (Esc: отмена). Боковые кнопки мыши тоже работают.");
        E("Press a key...", "Appuyez sur une touche...", "Pulsa una tecla...", "Нажмите клавишу...");
        E("Move forward", "Avancer", "Avanzar", "Вперёд");
        E("Move back", "Reculer", "Retroceder", "Назад");
        E("Move left", "Aller à gauche", "Izquierda", "Влево");
        E("Move right", "Aller à droite", "Derecha", "Вправо");
        E("Sprint", "Courir", "Correr", "Бег");
        E("Crouch", "S'accroupir", "Agacharse", "Присесть");
        E("Jump", "Sauter", "Saltar", "Прыжок");
        E("Reload", "Recharger", "Recargar", "Перезарядка");
        E("Use / pick up", "Utiliser / ramasser", "Usar / recoger", "Использовать / поднять");
        E("Throw a grenade", "Lancer une grenade", "Lanzar granada", "Бросить гранату");
        E("Lean left", "Se pencher à gauche", "Asomarse a la izquierda", "Наклон влево");
        E("Lean right", "Se pencher à droite", "Asomarse a la derecha", "Наклон вправо");
        // The mixed-case "Bandage" is separate from the upper-case "BANDAGE" used for the
        // on-screen button.
        E("Bandage", "Pansement", "Vendaje", "Бинт");
        E("Rest the weapon", "Appuyer l'arme", "Apoyar el arma", "Упереть оружие");
        E("Primary weapon", "Arme principale", "Arma principal", "Основное оружие");
        E("Sidearm", "Arme de poing", "Arma secundaria", "Пистолет");
        E("Launcher", "Lance-roquettes", "Lanzacohetes", "Гранатомёт");
        E("Fire mode", "Mode de tir", "Modo de disparo", "Режим огня");
        E("Weapon ready", "Arme prête", "Arma lista", "Оружие наготове");
        E("Raise the weapon", "Lever l'arme", "Alzar el arma", "Поднять оружие");
        E("Map", "Carte", "Mapa", "Карта");
        E("Launch a drone", "Lancer un drone", "Lanzar un dron", "Запустить дрон");
        E("Tablet (fly the drone)", "Tablette (piloter le drone)", "Tableta (pilotar el dron)", "Планшет (управлять дроном)");
        E("Shovel", "Pelle", "Pala", "Лопата");
        E("Emotes", "Emotes", "Gestos", "Жесты");
        E("Weapon light", "Lampe de l'arme", "Linterna del arma", "Фонарь оружия");
        E("Phone", "Téléphone", "Teléfono", "Телефон");
        E("Bag", "Sac", "Mochila", "Рюкзак");
        E("Surrender", "Se rendre", "Rendirse", "Сдаться");
        E("Helmet cam REC", "REC caméra de casque", "REC cámara de casco", "Запись нашлемной камеры");
        E("Night vision", "Vision nocturne", "Visión nocturna", "Ночное видение");
        E("Drone jammer", "Brouilleur de drones", "Inhibidor de drones", "Глушилка дронов");
        E("Drone crate", "Caisse à drones", "Caja de drones", "Ящик с дронами");
        E("Loadout", "Équipement", "Equipamiento", "Снаряжение");
        E("Voice chat (mic)", "Chat vocal (micro)", "Chat de voz (micro)", "Голосовой чат (микрофон)");
        E("Drone: climb", "Drone : monter", "Dron: subir", "Дрон: вверх");
        E("Drone: descend", "Drone : descendre", "Dron: bajar", "Дрон: вниз");
        E("Drone: boost", "Drone : turbo", "Dron: turbo", "Дрон: ускорение");
        E("Drone: drop / leave", "Drone : lâcher / quitter", "Dron: soltar / salir", "Дрон: сбросить / выйти");
        E("Drone: put the tablet away", "Drone : ranger la tablette", "Dron: guardar la tableta", "Дрон: убрать планшет");
        E("Drone: record", "Drone : enregistrer", "Dron: grabar", "Дрон: запись");
        E("DJI: camera up", "DJI : caméra vers le haut", "DJI: cámara arriba", "DJI: камера вверх");
        E("DJI: camera down", "DJI : caméra vers le bas", "DJI: cámara abajo", "DJI: камера вниз");
        E("DJI: zoom", "DJI : zoom", "DJI: zoom", "DJI: зум");
        E("DJI: thermal", "DJI : thermique", "DJI: térmica", "DJI: тепловизор");
        E("Too many allies killed", "Trop d'alliés tués", "Demasiados aliados abatidos", "Слишком много убитых союзников");
        // Personnalisation des boutons.
        E("Customize buttons", "Personnaliser les boutons", "Personalizar botones", "Настроить кнопки");
        // The French "FINI", Spanish "LISTO" and Russian "ГОТОВО" are the same words quoted in the
        // customisation help sentence below, so that sentence names the button by its shown label,
        // again as plain text.
        E("DONE", "FINI", "LISTO", "ГОТОВО");
        E("DEFAULT", "PAR DÉFAUT", "POR DEFECTO", "ПО УМОЛЧ.");
        E("Size", "Taille", "Tamaño", "Размер");
        // Two versions of this instruction are registered, one ending in "bar" and one in "bars".
        // The caller's exact wording decides which entry is used.
        E("Drag a button to move it, then use the bar to resize it", "Fais glisser un bouton pour le déplacer, puis règle sa taille avec la barre", "Arrastra un botón para moverlo y usa la barra para cambiar su tamaño", "Перетащите кнопку, затем измените размер полосой");
        E("Move and resize every button of the game screen. Tap DONE when finished.", "Déplace et agrandis chaque bouton de l'écran de jeu. Touche FINI quand c'est fait.", "Mueve y cambia el tamaño de cada botón. Toca LISTO al terminar.", "Перемещайте и меняйте размер кнопок. Нажмите ГОТОВО.");
        E("Open this during a battle (offline or online) to move and resize the buttons.", "Ouvre ceci pendant une bataille (solo ou en ligne) pour déplacer et agrandir les boutons.", "Ábrelo durante una batalla para mover y cambiar el tamaño de los botones.", "Откройте во время боя, чтобы настроить кнопки.");
        // Invites du poste de conduite selon l'action disponible.
        E("USE: get out", "UTILISER : descendre", "USAR: bajar", "ИСПОЛЬЗ.: выйти");
        E("stick: drive", "stick : conduire", "stick: conducir", "стик: вождение");
        E("USE: drive the vehicle", "UTILISER : conduire le véhicule", "USAR: conducir el vehículo", "ИСПОЛЬЗ.: сесть за руль");
        // The seat count inside the parentheses is part of the key, separate from the shorter
        // "USE: get in" registered in LoadingTips.
        E("USE: get in (4 seats)", "UTILISER : monter (4 places)", "USAR: subir (4 plazas)", "ИСПОЛЬЗ.: сесть (4 места)");
        E("USE: take a vehicle", "UTILISER : sortir un véhicule", "USAR: sacar un vehículo", "ИСПОЛЬЗ.: взять машину");
        // Fin de bataille.
        E("WINS THE BATTLE", "GAGNE LA BATAILLE", "GANA LA BATALLA", "ПОБЕЖДАЕТ В БИТВЕ");
        E("Next battle", "Bataille suivante", "Siguiente batalla", "Следующая битва");
        E("Starting in", "Début dans", "Empieza en", "Начало через");
        E("Loading...", "Chargement...", "Cargando...", "Загрузка...");
        E("holds every point", "tient tous les points", "controla todos los puntos", "удерживает все точки");
        E("holds the most points", "tient le plus de points", "controla más puntos", "удерживает больше точек");
        E("the enemy is out of tickets", "l'ennemi n'a plus de tickets", "el enemigo se quedó sin tickets", "у противника кончились билеты");
        // "ENDS IN" and "ends in " are separate keys. The lower-case one ends with a space so that
        // text can follow it, and its translations keep that space.
        E("ENDS IN", "FIN DANS", "TERMINA EN", "КОНЕЦ ЧЕРЕЗ");
        E("ends in ", "fin dans ", "termina en ", "конец через ");
        E("No digging in the main bases", "Interdit de creuser dans les bases principales", "Prohibido cavar en las bases principales", "Нельзя копать на главных базах");
        E("No digging next to the trenches", "Interdit de creuser contre les tranchées", "Prohibido cavar junto a las trincheras", "Нельзя копать у траншей");
        E("Opacity", "Opacité", "Opacidad", "Прозрачность");
        E("Opacity of all buttons", "Opacité de tous les boutons", "Opacidad de todos los botones", "Прозрачность всех кнопок");
        E("Drag a button to move it, then use the bars to resize it", "Faites glisser un bouton pour le déplacer, puis réglez sa taille et son opacité avec les barres", "Arrastra un botón para moverlo y usa las barras para cambiar su tamaño y opacidad", "Перетащите кнопку, затем настройте размер и прозрачность ползунками");
        // Calibration de la manette.
        E("Friends", "Amis", "Amigos", "Друзья");
        E("Calibrate gamepad", "Calibrer la manette", "Calibrar el mando", "Калибровка геймпада");
        E("Reset calibration", "Effacer la calibration", "Borrar la calibración", "Сбросить калибровку");
        E("If firing turns the view or looks at the sky, or the right stick does not aim: calibrate, then follow the steps (RT, LT, right stick).", "Si tirer fait tourner la vue ou regarder le ciel, ou si le stick droit ne vise pas : calibrez, puis suivez les étapes (RT, LT, stick droit).", "Si al disparar la vista gira o mira al cielo, o el stick derecho no apunta: calibra y sigue los pasos (RT, LT, stick derecho).", "Если при стрельбе камера крутится или смотрит в небо, или правый стик не целится: откалибруйте и следуйте шагам (RT, LT, правый стик).");
        // The menu path in this hint repeats the section names as plain text inside one key.
        E("Gamepad: if the view moves when you fire, calibrate it: Settings > Controls > Calibrate gamepad", "Manette : si la vue bouge quand vous tirez, calibrez-la : Paramètres > Contrôles > Calibrer la manette", "Mando: si la vista se mueve al disparar, calíbralo: Ajustes > Controles > Calibrar el mando", "Геймпад: если камера двигается при стрельбе, откалибруйте его: Настройки > Управление > Калибровка геймпада");
        E("GAMEPAD CALIBRATION", "CALIBRATION MANETTE", "CALIBRACIÓN DEL MANDO", "КАЛИБРОВКА ГЕЙМПАДА");
        E("Don't touch the gamepad...", "Ne touchez pas la manette...", "No toques el mando...", "Не трогайте геймпад...");
        // The trigger names RT and LT are kept in every translation, since they name the gamepad
        // controls.
        E("Press the RIGHT trigger (RT) all the way and hold it", "Appuyez à fond sur la gâchette DROITE (RT) et gardez-la", "Aprieta a fondo el gatillo DERECHO (RT) y mantenlo", "Нажмите ПРАВЫЙ курок (RT) до упора и держите");
        E("Press the LEFT trigger (LT) all the way and hold it", "Appuyez à fond sur la gâchette GAUCHE (LT) et gardez-la", "Aprieta a fondo el gatillo IZQUIERDO (LT) y mantenlo", "Нажмите ЛЕВЫЙ курок (LT) до упора и держите");
        E("Push the RIGHT stick to the RIGHT", "Poussez le stick DROIT vers la DROITE", "Empuja el stick DERECHO a la DERECHA", "Отклоните ПРАВЫЙ стик ВПРАВО");
        E("Push the RIGHT stick DOWN", "Poussez le stick DROIT vers le BAS", "Empuja el stick DERECHO hacia ABAJO", "Отклоните ПРАВЫЙ стик ВНИЗ");
        E("Release...", "Relâchez...", "Suelta...", "Отпустите...");
        E("Gamepad calibrated ✔", "Manette calibrée ✔", "Mando calibrado ✔", "Геймпад откалиброван ✔");
        E("Calibration cancelled (nothing received)", "Calibration annulée (rien reçu)", "Calibración cancelada (no se recibió nada)", "Калибровка отменена (нет сигнала)");
        // Must remain the last step. Extra adds the Thai and Portuguese forms and then runs
        // LoadingTips, whose combined entries overwrite earlier ones for the same English text, as
        // happens with "Offline", "CANCEL" and "MAP", which are re-registered with the same forms.
        Extra();
    }

    /// <summary>
    /// Returns the text to display in the current language. The input may be an English key, a
    /// French label listed in en, or any other string. Null or empty input comes back unchanged,
    /// and so does a text with no entry in any table. The local fr holds the English form of the
    /// input.
    /// </summary>
    public static string T(string text)
    {
        // This early return matters because Dictionary.TryGetValue throws ArgumentNullException
        // for a null key. An empty string would only fail to match.
        if (string.IsNullOrEmpty(text)) return text;
        // Reading Lang once into l means the first call triggers the PlayerPrefs read, and every
        // comparison below uses the same index.
        int l = Lang;
        string fr;
        // For a French label, fr becomes its English key; for example, "RECH." gives "RELOAD".
        // known records that the input was one of those labels.
        bool known = en.TryGetValue(text, out fr);
        // Any other input is treated as its own English key, so English texts and unknown strings
        // go through the same lookups.
        if (!known) fr = text;
        // English (index 0) returns the English form. "RECH." becomes "RELOAD", while "RELOAD" and
        // unknown strings come back as passed.
        if (l == 0) return fr;
        // Français : un texte déjà écrit en français reste tel quel.
        if (l == 1 && known) return text;
        // Receives the translation array found for fr: three slots when it comes from tr, two when
        // it comes from tr2.
        string[] v;
        // Le thaï et le portugais du Brésil vivent dans tr2 ; les textes
        // non traduits restent en anglais.
        if (l >= 4)
        {
            // Thai (4) reads slot 0 and Portuguese (5) reads slot 1. Example with Lang 5:
            // T("ACCR.") maps to "CROUCH" through en, and tr2["CROUCH"][1] is "AGACHAR", which is
            // returned. A missing entry or an empty slot gives the English form, and that includes
            // a text registered only through E.
            return tr2.TryGetValue(fr, out v) && v[l - 4].Length > 0 ? v[l - 4] : fr;
        }
        // Reached for French, Spanish and Russian (1 to 3), which read slots 0 to 2. For French
        // this line is reached only by texts that are not en keys: with Lang 1, T("RELOAD") gives
        // "RECH.". With Lang 3, T("MAP") gives the Russian form. A missing entry or an empty slot
        // returns fr, the English form.
        return tr.TryGetValue(fr, out v) && v[l - 1].Length > 0 ? v[l - 1] : fr;
    }

    /// <summary>
    /// Registers the Thai and Portuguese forms of one English text, in the slot order T reads as
    /// Lang minus 4. Like E, it overwrites an existing entry instead of throwing. Neither form may
    /// be null, because T reads its Length.
    /// </summary>
    private static void X(string e, string th, string pt) { tr2[e] = new[] { th, pt }; }
    /// <summary>
    /// Called once from the static constructor after every E call. It fills tr2 and then hands over
    /// to LoadingTips for texts given in all five languages at once. Each English key here has to
    /// be spelled exactly as in the E calls, because T looks up the same English form in whichever
    /// table the language uses.
    /// </summary>
    private static void Extra()
    {
        // Thai et Portuguese
    X("Friends","เพื่อน","Amigos");
            // The on-screen button keys come first and use the same upper-case English keys as the
            // E calls.
            X("FIRE","ยิง","ATIRAR");
            X("READY","พร้อม","PRONTO");
            X("RAISE","ยกปืน","ERGUER");
            X("SPRINT","วิ่ง","CORRER");
            X("JUMP","กระโดด","PULAR");
            X("CROUCH","หมอบ","AGACHAR");
            X("AIM","เล็ง","MIRAR");
            X("RELOAD","รีโหลด","RECARREGAR");
            X("USE","ใช้","USAR");
            X("GRENADE","ระเบิด","GRANADA");
            X("MAP","แผนที่","MAPA");
            X("FIRE MODE","โหมดยิง","MODO");
            X("BANDAGE","ผ้าพันแผล","BANDAGEM");
            X("LIGHT","ไฟฉาย","LANTERNA");
            X("EMOTE","ท่าทาง","GESTO");
            X("BAG","กระเป๋า","MOCHILA");
            // The accented "PÁ" is stored as written; T returns translations unchanged and never
            // adjusts their case or accents.
            X("SHOVEL","พลั่ว","PÁ");
            X("DRONE","โดรน","DRONE");
            X("CONNECT","เชื่อมต่อ","CONECTAR");
            X("SURRENDER","ยอมแพ้","RENDER-SE");
            // Portuguese reuses the abbreviation "VN", which is also the French en key for this
            // entry. This causes no mix-up, because T looks up keys and never translations.
            X("NVG","กล้องกลางคืน","VN");
            X("FAST","เร็ว","RÁPIDO");
            X("EXIT","ลง","SAIR");
            X("ENTER","ขึ้น","ENTRAR");
            X("DETONATE","จุดระเบิด","DETONAR");
            X("UP","ขึ้น","SUBIR");
            X("DOWN","ลง","DESCER");
            X("DROP X","ปล่อย X","SOLTAR X");
            X("CLOSE","ปิด","FECHAR");
            X("RESPAWN","เกิดใหม่","RENASCER");
            X("GUN TAPE","เทปปืน","FITA NA ARMA");
            // The trailing space in the key and in both forms matches the E entry, so text
            // appended after translation is spaced the same way in every language.
            X("Sensitivity: ","ความไว: ","Sensibilidade: ");
            // As in the E entry, each form names its own language, so this button shows the
            // current language's name.
            X("LANGUAGE: ENGLISH","ภาษา: ไทย","IDIOMA: PORTUGUÊS");
            X("Tap: select  •  Double tap: take control  •  2 fingers: turn / zoom","แตะ: เลือก  •  แตะสองครั้ง: ควบคุม  •  สองนิ้ว: หมุน / ซูม","Toque: escolher  •  Toque duplo: assumir o controle  •  2 dedos: girar / zoom");
            // Main menu
            X("Play online","เล่นออนไลน์","Jogar online");
            X("Ukraine vs Russia · live war","ยูเครน ปะทะ รัสเซีย · สงครามสด","Ucrânia vs Rússia · guerra ao vivo");
            X("Offline","ออฟไลน์","Offline");
            X("Solo with bots · LAN","เล่นคนเดียวกับบอท · LAN","Solo com bots · LAN");
            X("Armory","คลังอาวุธ","Arsenal");
            X("Weapons · uniform","อาวุธ · เครื่องแบบ","Armas · uniforme");
            X("Settings","ตั้งค่า","Configurações");
            X("Graphics · controls","กราฟิก · การควบคุม","Gráficos · controles");
            X("Get VIP","รับ VIP","Seja VIP");
            X("Support the game","สนับสนุนเกม","Apoie o jogo");
            X("Discord","Discord","Discord");
            X("Quit","ออก","Sair");
            X("Quests","ภารกิจ","Missões");
            // The upper-case "SETTINGS" entry is separate from the mixed-case "Settings" above it.
            X("SETTINGS","ตั้งค่า","CONFIGURAÇÕES");
            X("SOUND","เสียง","SOM");
            X("CONTROLS","การควบคุม","CONTROLES");
            X("GRAPHICS","กราฟิก","GRÁFICOS");
            X("Reset all","รีเซ็ตทั้งหมด","Restaurar tudo");
            X("Back","กลับ","Voltar");
            // The Portuguese forms are the words for no and yes, matching the French and Spanish
            // choices made for the same keys.
            X("OFF","ปิด","NÃO");
            X("ON","เปิด","SIM");
            X("Language","ภาษา","Idioma");
            X("The language of the game menus, buttons and messages.","ภาษาของเมนู ปุ่ม และข้อความในเกม","O idioma dos menus, botões e mensagens do jogo.");
            X("Master volume","ระดับเสียงหลัก","Volume geral");
            X("Everything at once.","ทุกอย่างพร้อมกัน","Tudo de uma vez.");
            X("Battle sounds","เสียงการรบ","Sons de combate");
            X("Gunfire, explosions and hits.","เสียงปืน ระเบิด และการถูกยิง","Tiros, explosões e impactos.");
            X("Footsteps","เสียงฝีเท้า","Passos");
            X("Boots on mud, wood, concrete and metal.","รองเท้าบนโคลน ไม้ คอนกรีต และโลหะ","Botas na lama, madeira, concreto e metal.");
            X("Interface sounds","เสียงอินเทอร์เฟซ","Sons da interface");
            X("Clicks and signals of the menus.","เสียงคลิกและสัญญาณของเมนู","Cliques e sinais dos menus.");
            X("Look sensitivity","ความไวการมอง","Sensibilidade da visão");
            X("How fast the view turns.","ความเร็วในการหมุนมุมมอง","A velocidade com que a visão gira.");
            X("Aiming sensitivity","ความไวขณะเล็ง","Sensibilidade ao mirar");
            X("The view turning while aiming, against the normal speed.","ความเร็วการหมุนขณะเล็ง เทียบกับความเร็วปกติ","A rotação da visão ao mirar, comparada à velocidade normal.");
            X("Invert look","กลับทิศการมอง","Inverter visão");
            X("Pushing forward looks down.","ดันไปข้างหน้าเพื่อมองลง","Empurrar para frente olha para baixo.");
            X("Field of view","มุมมองภาพ","Campo de visão");
            X("How wide the view is.","ความกว้างของมุมมอง","A largura da visão.");
            X("Toggle aim","เล็งแบบกดครั้งเดียว","Mirar com um toque");
            X("Tap AIM once to aim and again to stop (off: hold the button).","แตะ เล็ง หนึ่งครั้งเพื่อเล็ง แตะอีกครั้งเพื่อหยุด (ปิด: กดค้าง)","Toque em MIRAR para mirar e de novo para parar (desligado: segure o botão).");
            X("Toggle crouch","หมอบแบบกดครั้งเดียว","Agachar com um toque");
            X("Tap CROUCH to crouch and again to stand (off: hold the button).","แตะ หมอบ เพื่อหมอบ แตะอีกครั้งเพื่อยืน (ปิด: กดค้าง)","Toque em AGACHAR para agachar e de novo para levantar (desligado: segure o botão).");
            X("Toggle sprint","วิ่งแบบกดครั้งเดียว","Correr com um toque");
            X("Tap SPRINT to run until you stop (off: hold the button).","แตะ วิ่ง เพื่อวิ่งจนกว่าจะหยุด (ปิด: กดค้าง)","Toque em CORRER para correr até parar (desligado: segure o botão).");
            X("Toggle lean","เอียงตัวแบบกดครั้งเดียว","Inclinar com um toque");
            X("Tap LEAN to lean and again to stand straight (off: hold the button). On PC: mouse side buttons.","แตะ เอียง เพื่อเอียงตัว แตะอีกครั้งเพื่อยืนตรง (ปิด: กดค้าง) บน PC: ปุ่มข้างเมาส์","Toque em INCLINAR para inclinar e de novo para ficar reto (desligado: segure o botão). No PC: botões laterais do mouse.");
            X("Advanced sliders","ตัวปรับขั้นสูง","Ajustes avançados");
            X("Set every graphics value yourself with sliders (replaces the performance mode below).","ปรับค่ากราฟิกทุกอย่างเองด้วยแถบเลื่อน (แทนโหมดประสิทธิภาพด้านล่าง)","Ajuste cada valor gráfico com controles deslizantes (substitui o modo de desempenho abaixo).");
            X("View distance","ระยะการมองเห็น","Distância de visão");
            X("How far you see. Shorter = much smoother (fog hides the edge).","มองเห็นได้ไกลแค่ไหน สั้นกว่า = ลื่นไหลกว่ามาก (หมอกซ่อนขอบ)","Até onde você enxerga. Mais curto = muito mais fluido (a neblina esconde a borda).");
            X("How far you see. Shorter = much smoother on weak phones (fog hides the edge).","มองเห็นได้ไกลแค่ไหน สั้นกว่า = ลื่นไหลกว่ามากบนมือถือสเปกต่ำ (หมอกซ่อนขอบ)","Até onde você enxerga. Mais curto = muito mais fluido em celulares fracos (a neblina esconde a borda).");
            X("Render resolution","ความละเอียดการเรนเดอร์","Resolução de renderização");
            X("Pixels drawn, as a share of your screen. Lower = smoother, a little blurrier.","จำนวนพิกเซลที่วาด เทียบกับหน้าจอ ต่ำกว่า = ลื่นกว่า แต่เบลอเล็กน้อย","Pixels desenhados, em relação à sua tela. Menor = mais fluido, um pouco mais borrado.");
            X("Grass","หญ้า","Grama");
            X("Grass distance","ระยะหญ้า","Distância da grama");
            X("Grass around you. Off or near = big gain on weak phones.","หญ้ารอบตัวคุณ ปิดหรือใกล้ = ลื่นขึ้นมากบนมือถือสเปกต่ำ","Grama ao seu redor. Desligado ou perto = grande ganho em celulares fracos.");
            X("Grass around you. 0 = no grass (big gain on weak phones).","หญ้ารอบตัวคุณ 0 = ไม่มีหญ้า (ลื่นขึ้นมากบนมือถือสเปกต่ำ)","Grama ao seu redor. 0 = sem grama (grande ganho em celulares fracos).");
            X("Shadow distance","ระยะเงา","Distância das sombras");
            X("How far shadows are drawn. 0 = no shadows (big gain).","วาดเงาไกลแค่ไหน 0 = ไม่มีเงา (ลื่นขึ้นมาก)","Até onde as sombras são desenhadas. 0 = sem sombras (grande ganho).");
            X("Frame rate limit","จำกัดเฟรมเรต","Limite de FPS");
            X("The most frames a second.","จำนวนเฟรมสูงสุดต่อวินาที","O máximo de quadros por segundo.");
            X("The most frames a second. 30 = steady and cool on weak phones.","จำนวนเฟรมสูงสุดต่อวินาที 30 = นิ่งและไม่ร้อนบนมือถือสเปกต่ำ","O máximo de quadros por segundo. 30 = estável e sem esquentar em celulares fracos.");
            X("Object detail","รายละเอียดวัตถุ","Detalhe dos objetos");
            X("Detail of houses, trees and soldiers in the distance.","รายละเอียดของบ้าน ต้นไม้ และทหารที่อยู่ไกล","Detalhe de casas, árvores e soldados à distância.");
            X("Texture quality","คุณภาพเท็กซ์เจอร์","Qualidade das texturas");
            X("Full, half or quarter size textures (less memory, fewer crashes).","เท็กซ์เจอร์ขนาดเต็ม ครึ่ง หรือหนึ่งในสี่ (ใช้หน่วยความจำน้อยลง แครชน้อยลง)","Texturas inteiras, pela metade ou um quarto (menos memória, menos travamentos).");
            X("Full","เต็ม","Inteira");
            X("Half","ครึ่ง","Metade");
            X("Quarter","หนึ่งในสี่","Um quarto");
            X("Effects","เอฟเฟกต์","Efeitos");
            X("Smoke, dust and impacts on screen at the same time.","ควัน ฝุ่น และรอยกระสุนบนจอพร้อมกัน","Fumaça, poeira e impactos na tela ao mesmo tempo.");
            X("Bodies kept","จำนวนศพที่เก็บไว้","Corpos mantidos");
            X("Dead soldiers left on the ground.","ทหารที่ตายแล้วที่ยังอยู่บนพื้น","Soldados mortos deixados no chão.");
            X("Camera shake","กล้องสั่น","Tremor da câmera");
            X("Shots and explosions shaking the view.","การยิงและระเบิดทำให้ภาพสั่น","Tiros e explosões tremendo a visão.");
            X("Frame rate counter","ตัวนับเฟรมเรต","Contador de FPS");
            X("Frames a second, in a corner.","เฟรมต่อวินาที ที่มุมจอ","Quadros por segundo, num canto.");
            X("Phone performance","ประสิทธิภาพมือถือ","Desempenho do celular");
            X("AUTO adapts to your phone. LOW = smooth on weak phones.","อัตโนมัติ ปรับตามมือถือของคุณ ต่ำ = ลื่นบนมือถือสเปกต่ำ","AUTO se adapta ao seu celular. BAIXO = fluido em celulares fracos.");
            X("Auto (detect my phone)","อัตโนมัติ (ตรวจมือถือ)","Auto (detectar meu celular)");
            X("Low (weak phones, smooth)","ต่ำ (มือถือสเปกต่ำ ลื่น)","Baixo (celulares fracos, fluido)");
            X("Medium","กลาง","Médio");
            X("High","สูง","Alto");
            X("Auto (from mode)","อัตโนมัติ (ตามโหมด)","Auto (pelo modo)");
            // The mixed-case "Off" gets the Portuguese "Desligado", distinct from the "NÃO" given
            // for "OFF".
            X("Off","ปิด","Desligado");
            X("All","ทั้งหมด","Todos");
            X("Max","สูงสุด","Máx.");
            X("Near (15 m)","ใกล้ (15 ม.)","Perto (15 m)");
            X("Medium (40 m)","กลาง (40 ม.)","Médio (40 m)");
            X("Far (80 m)","ไกล (80 ม.)","Longe (80 m)");
            X("Graphics quality","คุณภาพกราฟิก","Qualidade gráfica");
            X("The overall level of detail.","ระดับรายละเอียดโดยรวม","O nível geral de detalhe.");
            X("Shadows","เงา","Sombras");
            X("How far off shadows are drawn (far costs frames).","วาดเงาไกลแค่ไหน (ไกล = เฟรมตก)","Até onde as sombras são desenhadas (longe custa FPS).");
            X("Interface size","ขนาดอินเทอร์เฟซ","Tamanho da interface");
            X("The battle screens, larger or smaller.","หน้าจอการรบ ใหญ่ขึ้นหรือเล็กลง","As telas de batalha, maiores ou menores.");
            X("Bot difficulty (offline)","ความยากของบอท (ออฟไลน์)","Dificuldade dos bots (offline)");
            X("How well the bots aim and how fast they react.","บอทเล็งแม่นแค่ไหนและตอบสนองเร็วแค่ไหน","Quão bem os bots miram e quão rápido reagem.");
            X("Easy","ง่าย","Fácil");
            X("Normal","ปกติ","Normal");
            X("Hard","ยาก","Difícil");
            X("Brutal","โหดสุด","Brutal");
            X("MULTIPLAYER","ผู้เล่นหลายคน","MULTIJOGADOR");
            X("Ukraine against Russia: join a game, pick your side and your squad, and fight alongside the others.","ยูเครนปะทะรัสเซีย: เข้าร่วมเกม เลือกฝ่ายและหมู่ของคุณ แล้วสู้ไปพร้อมกับคนอื่น","Ucrânia contra Rússia: entre numa partida, escolha seu lado e seu esquadrão e lute junto com os outros.");
            X("Your nickname (required to play online)","ชื่อเล่นของคุณ (จำเป็นสำหรับเล่นออนไลน์)","Seu apelido (obrigatório para jogar online)");
            X("Ukraine vs Russia: the persistent war on the DordaLin server.","ยูเครนปะทะรัสเซีย: สงครามต่อเนื่องบนเซิร์ฟเวอร์ DordaLin","Ucrânia vs Rússia: a guerra permanente no servidor DordaLin.");
            X("Solo against bots, or a game with friends on the same Wi-Fi: OFFLINE in the main menu.","เล่นคนเดียวกับบอท หรือกับเพื่อนใน Wi-Fi เดียวกัน: ออฟไลน์ ในเมนูหลัก","Solo contra bots, ou com amigos no mesmo Wi-Fi: OFFLINE no menu principal.");
            // The Portuguese form equals the English key. That is stored like any other
            // translation and returned as is.
            X("OFFLINE","ออฟไลน์","OFFLINE");
            X("No internet needed: fight the bots alone, or play with friends on the same Wi-Fi.","ไม่ต้องใช้อินเทอร์เน็ต: สู้กับบอทคนเดียว หรือเล่นกับเพื่อนใน Wi-Fi เดียวกัน","Sem internet: lute sozinho contra os bots ou jogue com amigos no mesmo Wi-Fi.");
            X("SOLO  ·  CREATE A GAME WITH BOTS","เล่นคนเดียว  ·  สร้างเกมกับบอท","SOLO  ·  CRIAR UMA PARTIDA COM BOTS");
            X("Same game as online, on your phone: choose the map and the bots, then deploy as a soldier. Friends on your Wi-Fi can join.","เกมเดียวกับออนไลน์ บนมือถือของคุณ: เลือกแผนที่และบอท แล้วลงสนามเป็นทหาร เพื่อนใน Wi-Fi ของคุณเข้าร่วมได้","O mesmo jogo do online, no seu celular: escolha o mapa e os bots e entre como soldado. Amigos no seu Wi-Fi podem entrar.");
            X("PLAY WITH FRIENDS  (LAN · same Wi-Fi / address)","เล่นกับเพื่อน  (LAN · Wi-Fi / ที่อยู่เดียวกัน)","JOGAR COM AMIGOS  (LAN · mesmo Wi-Fi / endereço)");
            X("PLAY WITH FRIENDS","เล่นกับเพื่อน","JOGAR COM AMIGOS");
            X("SERVERS","เซิร์ฟเวอร์","SERVIDORES");
            X("REFRESH","รีเฟรช","ATUALIZAR");
            X("The war never stops: join it, pick your side and your soldier, and deploy.","สงครามไม่มีวันหยุด: เข้าร่วม เลือกฝ่ายและทหารของคุณ แล้วลงสนาม","A guerra nunca para: entre, escolha seu lado e seu soldado e vá para o front.");
            X("checking...","กำลังตรวจสอบ...","verificando...");
            // The lower-case "offline" is its own entry here too, next to "Offline" and "OFFLINE".
            X("offline","ออฟไลน์","offline");
            X("different version: update the app","เวอร์ชันไม่ตรงกัน: อัปเดตแอป","versão diferente: atualize o app");
            X("JOIN","เข้าร่วม","ENTRAR");
            X("JOIN BATTLE","เข้าร่วมการรบ","ENTRAR NA BATALHA");
            X("START BATTLE","เริ่มการรบ","INICIAR BATALHA");
            X("LEAVE","ออก","SAIR");
            X("Weapons and uniform: ARMORY in the main menu","อาวุธและเครื่องแบบ: คลังอาวุธ ในเมนูหลัก","Armas e uniforme: ARSENAL no menu principal");
            X("Tape colour comes from your squad (chosen in the lobby).","สีเทปมาจากหมู่ของคุณ (เลือกในล็อบบี้)","A cor da fita vem do seu esquadrão (escolhido no lobby).");
            X("Connecting...","กำลังเชื่อมต่อ...","Conectando...");
            // The limit of 20 appears in both forms, as in the E entry.
            X("Team full (20 max)","ทีมเต็ม (สูงสุด 20)","Time cheio (máx. 20)");
            X("The war is starting...","สงครามกำลังเริ่ม...","A guerra está começando...");
            X("The war begins","สงครามเริ่มแล้ว","A guerra começa");
            X("A new day: the war restarts","วันใหม่: สงครามเริ่มใหม่","Um novo dia: a guerra recomeça");
            X("Back to the lobby","กลับไปล็อบบี้","De volta ao lobby");
            X("PAUSE","หยุดชั่วคราว","PAUSA");
            X("RESUME","เล่นต่อ","CONTINUAR");
            X("LEAVE THE BATTLE","ออกจากการรบ","SAIR DA BATALHA");
            X("QUIT GAME","ออกจากเกม","SAIR DO JOGO");
            X("The war goes on while you are in this menu.","สงครามยังดำเนินต่อขณะที่คุณอยู่ในเมนูนี้","A guerra continua enquanto você está neste menu.");
            X("The battle is stopped.","การรบหยุดอยู่","A batalha está parada.");
            X("YOU ARE DEAD","คุณตายแล้ว","VOCÊ MORREU");
            X("CHOOSE WHERE TO DEPLOY","เลือกจุดลงสนาม","ESCOLHA ONDE NASCER");
            X("LOADING","กำลังโหลด","CARREGANDO");
            X("GROUND","พื้นที่","TERRENO");
            X("POINTS","จุด","PONTOS");
            X("Leave the main base to shoot","ออกจากฐานหลักเพื่อยิง","Saia da base principal para atirar");
            X("Do not shoot at the enemy main base","ห้ามยิงใส่ฐานหลักของศัตรู","Não atire na base principal inimiga");
            X("MAIN BASE - protected zone, leave it to fight","ฐานหลัก - เขตปลอดภัย ออกไปเพื่อต่อสู้","BASE PRINCIPAL - zona protegida, saia para lutar");
            X("Enemy main base - you are not protected here","ฐานหลักของศัตรู - คุณไม่ได้รับการคุ้มครองที่นี่","Base principal inimiga - você não está protegido aqui");
            X("Hands up: you surrender","ยกมือ: คุณยอมแพ้","Mãos ao alto: você se rende");
            X("You take your weapon back","คุณหยิบอาวุธกลับมา","Você pega sua arma de volta");
            X("Helmet camera view","มุมมองกล้องหมวก","Visão da câmera do capacete");
            X("Normal view","มุมมองปกติ","Visão normal");
            X("Recording the helmet camera (no HUD)","กำลังบันทึกกล้องหมวก (ไม่มี HUD)","Gravando a câmera do capacete (sem HUD)");
            X("Night vision on","เปิดกล้องกลางคืน","Visão noturna ligada");
            X("Night vision off","ปิดกล้องกลางคืน","Visão noturna desligada");
            // The price is repeated in both forms and has to change together with the E entry and
            // the key.
            X("Buy night vision goggles in the Armory (1000 BRV)","ซื้อกล้องมองกลางคืนที่คลังอาวุธ (1000 BRV)","Compre óculos de visão noturna no Arsenal (1000 BRV)");
            X("A drone is already up","มีโดรนบินอยู่แล้ว","Já há um drone no ar");
            X("No drones left","โดรนหมดแล้ว","Sem drones");
            X("Drone up","โดรนขึ้นบินแล้ว","Drone no ar");
            X("No magazines left - take some at a supply crate","แม็กกาซีนหมด - ไปเอาที่กล่องเสบียง","Sem carregadores - pegue numa caixa de suprimentos");
            X("No flashlight on this weapon - buy one in the Armory (MODS)","อาวุธนี้ไม่มีไฟฉาย - ซื้อได้ที่คลังอาวุธ (MODS)","Esta arma não tem lanterna - compre uma no Arsenal (MODS)");
            X("Shovel out - press FIRE to dig, SHOVEL again to put it away","ถือพลั่วแล้ว - กด ยิง เพื่อขุด กด พลั่ว อีกครั้งเพื่อเก็บ","Pá na mão - aperte ATIRAR para cavar, PÁ de novo para guardar");
            X("No drone in the air - deploy one first (DRONE X)","ไม่มีโดรนบินอยู่ - ปล่อยโดรนก่อน (DRONE X)","Nenhum drone no ar - lance um primeiro (DRONE X)");
            X("Drone deployed - press CONNECT to fly it from your tablet","ปล่อยโดรนแล้ว - กด เชื่อมต่อ เพื่อบังคับจากแท็บเล็ต","Drone lançado - aperte CONECTAR para pilotar pelo tablet");
            X("Tablet away - drone hovering. CONNECT to fly it again","เก็บแท็บเล็ตแล้ว - โดรนลอยอยู่ กด เชื่อมต่อ เพื่อบังคับอีกครั้ง","Tablet guardado - drone parado no ar. CONECTAR para pilotar de novo");
            X("No RPG grenades left","กระสุน RPG หมดแล้ว","Sem foguetes de RPG");
            X("enemy killed","สังหารศัตรู","inimigo abatido");
            X("enemy killed (headshot)","สังหารศัตรู (เฮดช็อต)","inimigo abatido (tiro na cabeça)");
            X("1 minute alive","รอด 1 นาที","1 minuto vivo");
            X("ally killed","สังหารพวกเดียวกัน","aliado morto");
            X("vehicle destroyed","ทำลายยานพาหนะ","veículo destruído");
            X("DAILY QUESTS","ภารกิจประจำวัน","MISSÕES DIÁRIAS");
            X("New quests in","ภารกิจใหม่ใน","Novas missões em");
            X("Balance","ยอดคงเหลือ","Saldo");
            X("Quest done","ภารกิจสำเร็จ","Missão concluída");
            X("Get 5 headshots","ยิงหัว 5 ครั้ง","Acerte 5 tiros na cabeça");
            X("Stay alive 10 minutes in one life","รอดชีวิต 10 นาทีในชีวิตเดียว","Fique vivo 10 minutos numa só vida");
            X("Get 2 kills in less than 5 minutes","สังหาร 2 คนภายใน 5 นาที","Faça 2 abates em menos de 5 minutos");
            X("Kill 10 enemies","สังหารศัตรู 10 คน","Abata 10 inimigos");
            X("Kill 5 enemies","สังหารศัตรู 5 คน","Abata 5 inimigos");
            X("Capture 2 points","ยึด 2 จุด","Capture 2 pontos");
            X("Capture a point","ยึด 1 จุด","Capture um ponto");
            X("Spend 30 minutes alive on the front","อยู่รอดในแนวหน้า 30 นาที","Passe 30 minutos vivo no front");
            X("Get 3 kills in one life","สังหาร 3 คนในชีวิตเดียว","Faça 3 abates numa só vida");
            X("Get 2 headshots in one life","ยิงหัว 2 ครั้งในชีวิตเดียว","Acerte 2 tiros na cabeça numa só vida");
            X("ARMORY","คลังอาวุธ","ARSENAL");
            // LoadingTips writes "CANCEL" again with the same Thai and Portuguese forms, so this
            // entry is replaced by an identical one.
            X("CANCEL","ยกเลิก","CANCELAR");
            X("NONE","ไม่มี","NENHUM");
            X("✔ EQUIPPED","✔ ติดตั้งแล้ว","✔ EQUIPADO");
            X("CONNECT WITH DISCORD","เชื่อมต่อกับ DISCORD","CONECTAR COM O DISCORD");
            X("✓ Progress saved on your Discord account","✓ บันทึกความคืบหน้าในบัญชี Discord ของคุณแล้ว","✓ Progresso salvo na sua conta do Discord");
            X("Drag to turn your soldier (360°)","ลากเพื่อหมุนทหารของคุณ (360°)","Arraste para girar seu soldado (360°)");
            X("Drag to turn the weapon","ลากเพื่อหมุนอาวุธ","Arraste para girar a arma");
            X("HOW TO GET VIP","วิธีรับ VIP","COMO SER VIP");
            X("SUPPLY CRATE — LOADOUT","กล่องเสบียง — อุปกรณ์","CAIXA DE SUPRIMENTOS — EQUIPAMENTO");
            X("Clear","แจ่มใส","Limpo");
            X("Cloudy","มีเมฆ","Nublado");
            X("Rain","ฝนตก","Chuva");
            X("Fog","หมอก","Neblina");
            X("UKRAINE","ยูเครน","UCRÂNIA");
            X("RUSSIA","รัสเซีย","RÚSSIA");
            X("Keyboard keys","ปุ่มคีย์บอร์ด","Teclas do teclado");
            X("Default keys","ปุ่มค่าเริ่มต้น","Teclas padrão");
            X("Click an action, then press the new key (Escape: cancel). Mouse side buttons work too.","คลิกการกระทำ แล้วกดปุ่มใหม่ (Escape: ยกเลิก) ปุ่มข้างเมาส์ก็ใช้ได้","Clique numa ação e aperte a nova tecla (Escape: cancelar). Os botões laterais do mouse também funcionam.");
            X("Press a key...","กดปุ่ม...","Aperte uma tecla...");
            X("Move forward","เดินหน้า","Andar para frente");
            X("Move back","ถอยหลัง","Andar para trás");
            X("Move left","ไปซ้าย","Ir para a esquerda");
            X("Move right","ไปขวา","Ir para a direita");
            X("Sprint","วิ่ง","Correr");
            X("Crouch","หมอบ","Agachar");
            X("Jump","กระโดด","Pular");
            X("Reload","รีโหลด","Recarregar");
            X("Use / pick up","ใช้ / หยิบ","Usar / pegar");
            X("Throw a grenade","ขว้างระเบิด","Lançar granada");
            X("Lean left","เอียงซ้าย","Inclinar à esquerda");
            X("Lean right","เอียงขวา","Inclinar à direita");
            X("Bandage","ผ้าพันแผล","Bandagem");
            X("Rest the weapon","พักอาวุธ","Apoiar a arma");
            X("Primary weapon","อาวุธหลัก","Arma principal");
            X("Sidearm","ปืนพก","Pistola");
            X("Launcher","เครื่องยิงจรวด","Lança-foguetes");
            X("Fire mode","โหมดยิง","Modo de tiro");
            X("Weapon ready","อาวุธพร้อม","Arma pronta");
            X("Raise the weapon","ยกอาวุธ","Erguer a arma");
            // The mixed-case "Map" is separate from the upper-case "MAP" registered again in
            // LoadingTips.
            X("Map","แผนที่","Mapa");
            X("Launch a drone","ปล่อยโดรน","Lançar um drone");
            X("Tablet (fly the drone)","แท็บเล็ต (บังคับโดรน)","Tablet (pilotar o drone)");
            X("Shovel","พลั่ว","Pá");
            X("Emotes","ท่าทาง","Gestos");
            X("Weapon light","ไฟฉายติดปืน","Lanterna da arma");
            X("Phone","โทรศัพท์","Telefone");
            X("Bag","กระเป๋า","Mochila");
            X("Surrender","ยอมแพ้","Render-se");
            X("Helmet cam REC","บันทึกกล้องหมวก","REC câmera do capacete");
            X("Night vision","กล้องกลางคืน","Visão noturna");
            X("Drone jammer","เครื่องรบกวนโดรน","Bloqueador de drones");
            X("Drone crate","กล่องโดรน","Caixa de drones");
            X("Loadout","อุปกรณ์","Equipamento");
            X("Voice chat (mic)","แชทเสียง (ไมค์)","Chat de voz (microfone)");
            X("Drone: climb","โดรน: ขึ้น","Drone: subir");
            X("Drone: descend","โดรน: ลง","Drone: descer");
            X("Drone: boost","โดรน: เร่ง","Drone: acelerar");
            X("Drone: drop / leave","โดรน: ปล่อย / ออก","Drone: soltar / sair");
            X("Drone: put the tablet away","โดรน: เก็บแท็บเล็ต","Drone: guardar o tablet");
            X("Drone: record","โดรน: บันทึก","Drone: gravar");
            X("DJI: camera up","DJI: กล้องขึ้น","DJI: câmera para cima");
            X("DJI: camera down","DJI: กล้องลง","DJI: câmera para baixo");
            X("DJI: zoom","DJI: ซูม","DJI: zoom");
            X("DJI: thermal","DJI: ความร้อน","DJI: térmica");
            X("Too many allies killed","สังหารพวกเดียวกันมากเกินไป","Aliados mortos demais");
            X("Customize buttons","ปรับแต่งปุ่ม","Personalizar botões");
            // Portuguese uses "PRONTO" both here and for "READY". Two English keys may share one
            // translation.
            X("DONE","เสร็จ","PRONTO");
            X("DEFAULT","ค่าเริ่มต้น","PADRÃO");
            X("Size","ขนาด","Tamanho");
            X("Drag a button to move it, then use the bar to resize it","ลากปุ่มเพื่อย้าย แล้วใช้แถบเพื่อปรับขนาด","Arraste um botão para movê-lo e use a barra para mudar o tamanho");
            X("Move and resize every button of the game screen. Tap DONE when finished.","ย้ายและปรับขนาดทุกปุ่มบนหน้าจอเกม แตะ เสร็จ เมื่อเสร็จแล้ว","Mova e redimensione todos os botões da tela do jogo. Toque em PRONTO ao terminar.");
            X("Open this during a battle (offline or online) to move and resize the buttons.","เปิดเมนูนี้ระหว่างการรบ (ออฟไลน์หรือออนไลน์) เพื่อย้ายและปรับขนาดปุ่ม","Abra isto durante uma batalha (offline ou online) para mover e redimensionar os botões.");
            X("USE: get out","ใช้: ลงจากรถ","USAR: sair");
            X("stick: drive","จอยสติ๊ก: ขับ","analógico: dirigir");
            X("USE: drive the vehicle","ใช้: ขับรถ","USAR: dirigir o veículo");
            X("USE: get in (4 seats)","ใช้: ขึ้นรถ (4 ที่นั่ง)","USAR: entrar (4 lugares)");
            X("USE: take a vehicle","ใช้: เอารถ","USAR: pegar um veículo");
            X("WINS THE BATTLE","ชนะการรบ","VENCE A BATALHA");
            X("Next battle","การรบถัดไป","Próxima batalha");
            X("Starting in","เริ่มใน","Começa em");
            X("Loading...","กำลังโหลด...","Carregando...");
            X("holds every point","ยึดครองทุกจุด","controla todos os pontos");
            X("holds the most points","ยึดครองจุดมากที่สุด","controla mais pontos");
            X("the enemy is out of tickets","ศัตรูหมดตั๋วแล้ว","o inimigo ficou sem tickets");
            X("ENDS IN","จบใน","TERMINA EM");
            // Keeps the trailing space of the key in both forms, matching "ends in " in the E
            // section.
            X("ends in ","จบใน ","termina em ");
            X("No digging in the main bases","ห้ามขุดในฐานหลัก","Proibido cavar nas bases principais");
            X("No digging next to the trenches","ห้ามขุดใกล้สนามเพลาะ","Proibido cavar perto das trincheiras");
            X("Opacity","ความทึบ","Opacidade");
            X("Opacity of all buttons","ความทึบของทุกปุ่ม","Opacidade de todos os botões");
            // This is the plural "bars" variant. Its Portuguese form, like the French one, also
            // mentions opacity.
            X("Drag a button to move it, then use the bars to resize it","ลากปุ่มเพื่อย้าย แล้วใช้แถบเพื่อปรับขนาดและความทึบ","Arraste um botão para movê-lo e use as barras para mudar o tamanho e a opacidade");
    // Last step of Extra, so the combined entries are written after every E and X call and win
    // wherever the same English text was registered before.
    LoadingTips();
    }

    // The loading tips (the little text under the LOADING bar) and a few
    // later texts, with all five translations given together.
    private static void LoadingTips()
    {
        // Writes one English text into both tables in a single call: E takes the French, Spanish
        // and Russian forms and X the Thai and Portuguese ones. This keeps all five languages in
        // step. The arguments follow Lang order from 1 to 5.
        void T5(string e, string fr, string es, string ru, string th, string pt)
        { E(e, fr, es, ru); X(e, th, pt); }
        // Each tip is one whole sentence, and the complete sentence is the key, so the caller must
        // pass it exactly as written here.
        T5("Loading can take a moment: please don't restart the game.",
          "Le chargement peut prendre un moment : ne relancez pas le jeu.",
          "La carga puede tardar un poco: no reinicies el juego.",
          "Загрузка может занять время: не перезапускайте игру.",
          "การโหลดอาจใช้เวลาสักครู่ อย่าเริ่มเกมใหม่",
          "O carregamento pode demorar um pouco: não reinicie o jogo.");
        T5("The game is optimised a little more every day.",
          "Le jeu est optimisé un peu plus chaque jour.",
          "El juego se optimiza un poco más cada día.",
          "Игра оптимизируется каждый день.",
          "เกมได้รับการปรับปรุงประสิทธิภาพทุกวัน",
          "O jogo é otimizado um pouco mais a cada dia.");
        // The mode name is translated inside each sentence rather than looked up as its own entry.
        T5("The Flank mode is removed for now: it is in development.",
          "Le mode Flanc est retiré pour l'instant : il est en développement.",
          "El modo Flanco se ha retirado por ahora: está en desarrollo.",
          "Режим «Фланг» пока убран: он в разработке.",
          "โหมดโอบล้อมถูกนำออกชั่วคราว เพราะกำลังพัฒนาอยู่",
          "O modo Flanco foi removido por enquanto: está em desenvolvimento.");
        T5("Support the game: become VIP or buy Bravouanes in the Shop.",
          "Soutenez le jeu : devenez VIP ou achetez des Bravouanes dans la Boutique.",
          "Apoya el juego: hazte VIP o compra Bravouanes en la Tienda.",
          "Поддержите игру: станьте VIP или купите Bravouanes в Магазине.",
          "สนับสนุนเกม: เป็น VIP หรือซื้อ Bravouanes ในร้านค้า",
          "Apoie o jogo: seja VIP ou compre Bravouanes na Loja.");
        // The channel names after the hash sign are left untranslated in every form, since they
        // name the channels as they are.
        T5("Found a bug? Report it on our Discord (check #bug-report first).",
          "Un bug ? Signalez-le sur notre Discord (regardez d'abord #bug-report).",
          "¿Un error? Repórtalo en nuestro Discord (mira antes #bug-report).",
          "Нашли баг? Сообщите в нашем Discord (сначала загляните в #bug-report).",
          "เจอบั๊ก? แจ้งใน Discord ของเรา (ดู #bug-report ก่อน)",
          "Achou um bug? Reporte no nosso Discord (veja antes o #bug-report).");
        T5("Read #announcements and #updates on Discord for all the news.",
          "Lisez #announcements et #updates sur Discord pour toutes les nouveautés.",
          "Lee #announcements y #updates en Discord para todas las novedades.",
          "Читайте #announcements и #updates в Discord, чтобы знать все новости.",
          "อ่าน #announcements และ #updates ใน Discord เพื่อรับข่าวสารทั้งหมด",
          "Leia #announcements e #updates no Discord para todas as novidades.");
        // Tips are independent entries; nothing in this class picks or orders them.
        T5("Customise every piece of your soldier in the Armory.",
          "Personnalisez chaque pièce de votre soldat dans l'Armurerie.",
          "Personaliza cada pieza de tu soldado en la Armería.",
          "Настройте каждую деталь своего солдата в Арсенале.",
          "ปรับแต่งทุกชิ้นของทหารของคุณในคลังอาวุธ",
          "Personalize cada peça do seu soldado no Arsenal.");
        // Both the tip and its translations are plain strings, so a change to the wording in one
        // language does not affect the others.
        T5("Tape is free: choose its place and colour for each side.",
          "Le tape est gratuit : choisissez sa place et sa couleur pour chaque camp.",
          "La cinta es gratis: elige su lugar y color para cada bando.",
          "Лента бесплатна: выберите место и цвет для каждой стороны.",
          "เทปฟรี: เลือกตำแหน่งและสีสำหรับแต่ละฝ่าย",
          "A fita é grátis: escolha o lugar e a cor para cada lado.");
        T5("Pay by card or Google Pay: your Bravouanes arrive automatically in the game a few seconds after payment.",
          "Payez par carte ou Google Pay : vos Bravouanes arrivent automatiquement dans le jeu quelques secondes après le paiement.",
          "Paga con tarjeta o Google Pay: tus Bravouanes llegan automáticamente al juego unos segundos después del pago.",
          "Оплата картой или Google Pay: Bravouanes автоматически появятся в игре через несколько секунд после оплаты.",
          "จ่ายด้วยบัตรหรือ Google Pay: Bravouanes จะเข้าเกมอัตโนมัติภายในไม่กี่วินาทีหลังชำระเงิน",
          "Pague com cartão ou Google Pay: seus Bravouanes chegam automaticamente no jogo segundos após o pagamento.");
        // Each numbered step keeps its number and quotes button names in capitals. Those quoted
        // names are plain text and are not looked up, so changing a button's own translation does
        // not change them.
        T5("1. Tap CONNECT WITH DISCORD above (VIP is kept on your Discord account).",
          "1. Touchez SE CONNECTER AVEC DISCORD en haut (le VIP est gardé sur votre compte Discord).",
          "1. Toca CONECTAR CON DISCORD arriba (el VIP se guarda en tu cuenta de Discord).",
          "1. Нажмите ВОЙТИ ЧЕРЕЗ DISCORD вверху (VIP хранится в вашем аккаунте Discord).",
          "1. แตะ เชื่อมต่อกับ DISCORD ด้านบน (VIP จะถูกเก็บไว้ในบัญชี Discord ของคุณ)",
          "1. Toque em CONECTAR COM DISCORD acima (o VIP fica salvo na sua conta do Discord).");
        T5("2. Tap PAY and pay by card or Google Pay: VIP is given automatically.",
          "2. Touchez PAYER et payez par carte ou Google Pay : le VIP est donné automatiquement.",
          "2. Toca PAGAR y paga con tarjeta o Google Pay: el VIP se da automáticamente.",
          "2. Нажмите ОПЛАТИТЬ и оплатите картой или Google Pay: VIP выдаётся автоматически.",
          "2. แตะ จ่าย แล้วจ่ายด้วยบัตรหรือ Google Pay: ได้ VIP อัตโนมัติ",
          "2. Toque em PAGAR e pague com cartão ou Google Pay: o VIP é dado automaticamente.");
        // The third step quotes the REFRESH button by the same words that its own entry uses in
        // French, Spanish and Russian.
        T5("3. Tap REFRESH: your Bravouanes and perks arrive in the game.",
          "3. Touchez ACTUALISER : vos Bravouanes et avantages arrivent dans le jeu.",
          "3. Toca ACTUALIZAR: tus Bravouanes y ventajas llegan al juego.",
          "3. Нажмите ОБНОВИТЬ: Bravouanes и бонусы появятся в игре.",
          "3. แตะ รีเฟรช: Bravouanes และสิทธิพิเศษจะเข้ามาในเกม",
          "3. Toque em ATUALIZAR: seus Bravouanes e vantagens chegam no jogo.");
        // The bullet glyph and the space after it belong to the key and are kept in all five
        // forms.
        T5("● ONLINE","● EN LIGNE","● EN LÍNEA","● В СЕТИ","● ออนไลน์","● ONLINE");
        T5("● OFFLINE","● HORS LIGNE","● SIN CONEXIÓN","● НЕ В СЕТИ","● ออฟไลน์","● OFFLINE");
        T5("Purchase received: fibre-optic FPV drone unlocked!",
          "Achat reçu : drone FPV à fibre optique débloqué !",
          "Compra recibida: ¡dron FPV de fibra óptica desbloqueado!",
          "Покупка получена: FPV-дрон на оптоволокне разблокирован!",
          "ได้รับการซื้อแล้ว: ปลดล็อกโดรน FPV ไฟเบอร์ออปติก!",
          "Compra recebida: drone FPV de fibra óptica desbloqueado!");
        T5("Purchase received: you are now VIP!",
          "Achat reçu : vous êtes maintenant VIP !",
          "Compra recibida: ¡ahora eres VIP!",
          "Покупка получена: теперь вы VIP!",
          "ได้รับการซื้อแล้ว: ตอนนี้คุณเป็น VIP!",
          "Compra recebida: agora você é VIP!");
        // A prefix ending in "+". Any amount joined to it must come after the translated prefix,
        // because a string with the number already attached would match nothing.
        T5("Purchase received: +", "Achat reçu : +", "Compra recibida: +", "Покупка получена: +",
          "ได้รับการซื้อแล้ว: +", "Compra recebida: +");
        // Uses the same forms that E and X already stored for "Offline", so replacing those
        // entries here leaves T's output the same.
        T5("Offline", "Hors ligne", "Sin conexión", "Офлайн", "ออฟไลน์", "Offline");
        // The shorter "USE: get in" is a separate key from "USE: get in (4 seats)" registered
        // earlier.
        T5("USE: get in", "UTILISER : monter", "USAR: subir", "ИСПОЛЬЗ.: сесть", "ใช้: ขึ้นรถ", "USAR: entrar");
        // Two commands in one key, joined by a middle dot with double spaces; every form keeps
        // that layout.
        T5("AIM: sight  ·  FIRE: shoot", "VISER : lunette  ·  TIR : tirer", "APUNTAR: mira  ·  FUEGO: disparar",
          "ПРИЦЕЛ: прицел  ·  ОГОНЬ: стрелять", "เล็ง: กล้อง  ·  ยิง: ยิง", "MIRAR: mira  ·  FOGO: atirar");
        T5("CHOOSE A VEHICLE", "CHOISIS UN VÉHICULE", "ELIGE UN VEHÍCULO", "ВЫБЕРИТЕ ТЕХНИКУ", "เลือกยานพาหนะ", "ESCOLHA UM VEÍCULO");
        // A lower-case fragment, meant to be translated on its own and placed next to a number.
        T5("seats", "places", "plazas", "мест", "ที่นั่ง", "lugares");
        T5("gunner: 2nd seat", "tireur : 2e place", "artillero: 2ª plaza", "стрелок: 2-е место",
          "พลปืน: ที่นั่งที่ 2", "atirador: 2º lugar");
        T5("transport", "transport", "transporte", "транспорт", "ขนส่ง", "transporte");
        // The French "SORTIR" is also an en key that leads to "EXIT". Passing that French word
        // back to T therefore resolves to "EXIT", not "DEPLOY", because en maps each French label
        // to exactly one English key.
        T5("DEPLOY", "SORTIR", "DESPLEGAR", "ВЫВЕСТИ", "นำออก", "SAIR");
        // "Killed by" and "Killed by an enemy" are separate keys. The shorter one is the fragment
        // for text that follows it.
        T5("Killed by", "Tué par", "Asesinado por", "Убит игроком", "ถูกฆ่าโดย", "Morto por");
        T5("Killed by an enemy", "Tué par un ennemi", "Asesinado por un enemigo", "Убит противником",
          "ถูกศัตรูฆ่า", "Morto por um inimigo");
        T5("FRIENDLY (ally)", "ALLIÉ (tir ami)", "ALIADO (fuego amigo)", "СОЮЗНИК (огонь по своим)",
          "พวกเดียวกัน", "ALIADO (fogo amigo)");
        T5("ENEMY", "ENNEMI", "ENEMIGO", "ПРОТИВНИК", "ศัตรู", "INIMIGO");
        T5("You killed yourself", "Vous vous êtes tué", "Te mataste", "Вы убили себя",
          "คุณฆ่าตัวเอง", "Você se matou");
        // A single word, looked up separately from the whole sentence "You killed yourself".
        T5("yourself", "vous-même", "tú mismo", "вы сами", "ตัวเอง", "você mesmo");
        T5("ENEMY MAIN BASE - turn back or you die", "BASE ENNEMIE - faites demi-tour ou vous mourrez",
          "BASE ENEMIGA - da la vuelta o morirás", "БАЗА ПРОТИВНИКА - уходите, или погибнете",
          "ฐานศัตรู - ถอยกลับไม่งั้นตาย", "BASE INIMIGA - volte ou morrerá");
        // Re-registers "CANCEL" with the forms already given by E and X, so the entry is replaced
        // by an identical one.
        T5("CANCEL", "ANNULER", "CANCELAR", "ОТМЕНА", "ยกเลิก", "CANCELAR");
        // The ticket count is part of the key and of every form.
        T5("one life only, no objective, 100 tickets", "une seule vie, pas d'objectif, 100 tickets",
          "una sola vida, sin objetivo, 100 tickets", "одна жизнь, без цели, 100 тикетов",
          "มีชีวิตเดียว ไม่มีเป้าหมาย 100 ตั๋ว", "uma só vida, sem objetivo, 100 tickets");
        // Control names inside this hint are plain text, like the other quoted button names.
        T5("stick: fly · JUMP: up · CROUCH: down", "stick : voler · SAUTER : monter · ACCROUPI : descendre",
          "stick: volar · SALTAR: subir · AGACHAR: bajar", "стик: полёт · ПРЫЖОК: вверх · ПРИСЕСТЬ: вниз",
          "สติ๊ก: บิน · กระโดด: ขึ้น · หมอบ: ลง", "analógico: voar · PULAR: subir · AGACHAR: descer");
        T5("Solo vs bots", "Solo contre les bots", "Solo contra bots", "Соло против ботов",
          "เดี่ยวกับบอท", "Solo contra bots");
        T5("The same war as online, on your phone, against bots. No internet needed. No Bravouanes or quests offline.",
          "La même guerre qu'en ligne, sur votre téléphone, contre des bots. Pas besoin d'internet. Pas de Bravouanes ni de quêtes hors ligne.",
          "La misma guerra que en línea, en tu teléfono, contra bots. Sin internet. Sin Bravouanes ni misiones sin conexión.",
          "Та же война, что и онлайн, на вашем телефоне, против ботов. Интернет не нужен. Офлайн нет Bravouanes и заданий.",
          "สงครามเดียวกับออนไลน์ บนโทรศัพท์ของคุณ สู้กับบอท ไม่ต้องใช้อินเทอร์เน็ต ไม่มี Bravouanes หรือภารกิจในโหมดออฟไลน์",
          "A mesma guerra do online, no seu celular, contra bots. Sem internet. Sem Bravouanes nem missões offline.");
        // Re-registers "MAP" with the same forms given earlier by E and X.
        T5("MAP", "CARTE", "MAPA", "КАРТА", "แผนที่", "MAPA");
        T5("MODE", "MODE", "MODO", "РЕЖИМ", "โหมด", "MODO");
        T5("YOUR SIDE", "VOTRE CAMP", "TU BANDO", "ВАША СТОРОНА", "ฝ่ายของคุณ", "SEU LADO");
        T5("BOTS PER SIDE", "BOTS PAR CAMP", "BOTS POR BANDO", "БОТОВ НА СТОРОНУ",
          "บอทต่อฝ่าย", "BOTS POR LADO");
        T5("START THE BATTLE", "LANCER LA BATAILLE", "EMPEZAR LA BATALLA", "НАЧАТЬ БИТВУ",
          "เริ่มการต่อสู้", "COMEÇAR A BATALHA");
        T5("SOON", "BIENTÔT", "PRONTO", "СКОРО", "เร็วๆ นี้", "EM BREVE");
        // The last combined entry. Anything added after it still goes into both tables through T5.
        T5("Link your Discord account to keep your progress safe.",
          "Liez votre compte Discord pour ne jamais perdre votre progression.",
          "Vincula tu cuenta de Discord para no perder tu progreso.",
          "Привяжите аккаунт Discord, чтобы не потерять прогресс.",
          "เชื่อมบัญชี Discord เพื่อเก็บความคืบหน้าของคุณ",
          "Vincule sua conta do Discord para não perder seu progresso.");
    }
}
