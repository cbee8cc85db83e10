// Stand-in for the game's Localization (Valheim): the selected language and the $token texts.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    private string m_language = "English";

    // token -> (English, Russian)
    private static readonly Dictionary<string, string[]> s_texts = new Dictionary<string, string[]>
    {
        { "item_wood", new[] { "Wood", "Дерево" } },
        { "item_stone", new[] { "Stone", "Камень" } },
        { "item_resin", new[] { "Resin", "Смола" } },
        { "item_flint", new[] { "Flint", "Кремень" } },
        { "item_copperore", new[] { "Copper ore", "Медная руда" } },
        { "item_tinore", new[] { "Tin ore", "Оловянная руда" } },
        { "item_copper", new[] { "Copper", "Медь" } },
        { "item_tin", new[] { "Tin", "Олово" } },
        { "item_bronze", new[] { "Bronze", "Бронза" } },
        { "item_bronzenails", new[] { "Bronze nails", "Бронзовые гвозди" } },
        { "item_coal", new[] { "Coal", "Уголь" } },
        { "item_leatherscraps", new[] { "Leather scraps", "Обрывки кожи" } },
        { "item_deerhide", new[] { "Deer hide", "Оленья шкура" } },
        { "item_hardantler", new[] { "Hard antler", "Твёрдый рог" } },
        { "item_boar_meat", new[] { "Boar meat", "Мясо кабана" } },
        { "item_boar_meat_cooked", new[] { "Cooked meat", "Жареное мясо" } },
        { "item_raspberries", new[] { "Raspberries", "Малина" } },
        { "item_mead_hp_minor_base", new[] { "Mead base: Minor healing", "Основа медовухи: малое лечение" } },
        { "item_mead_hp_minor", new[] { "Minor healing mead", "Медовуха малого лечения" } },
        { "item_coins", new[] { "Coins", "Монеты" } },
        { "item_amber", new[] { "Amber", "Янтарь" } },
        { "item_amberpearl", new[] { "Amber pearl", "Янтарная жемчужина" } },
        { "item_fishingbait", new[] { "Fishing bait", "Наживка" } },
        { "item_wishbone", new[] { "Wishbone", "Вилочковая кость" } },
        { "item_trophy_deer", new[] { "Deer trophy", "Трофей: олень" } },
        { "item_trophy_boar", new[] { "Boar trophy", "Трофей: кабан" } },
        { "item_trophy_neck", new[] { "Neck trophy", "Трофей: шея" } },
        { "item_trophy_greydwarf", new[] { "Greydwarf trophy", "Трофей: серый карлик" } },
        { "item_trophy_eikthyr", new[] { "Eikthyr trophy", "Трофей: Эйктюр" } },
        { "item_hammer", new[] { "Hammer", "Молот" } },
        { "item_club", new[] { "Club", "Дубина" } },
        { "item_axe_bronze", new[] { "Bronze axe", "Бронзовый топор" } },
        { "item_sword_bronze", new[] { "Bronze sword", "Бронзовый меч" } },
        { "item_chest_leather", new[] { "Leather tunic", "Кожаная туника" } },
        { "item_trinket_bronzehealth", new[] { "Bronze health trinket", "Бронзовый амулет здоровья" } },
        { "item_beltstrength", new[] { "Megingjord", "Мегингьорд" } },
        { "item_demister", new[] { "Wisplight", "Светоч" } },
        { "piece_workbench", new[] { "Workbench", "Верстак" } },
        { "piece_repair", new[] { "Repair", "Ремонт" } },
        { "piece_wishbone_shrine", new[] { "Wishbone shrine", "Святилище кости" } },
        { "piece_woodwall", new[] { "Wood wall", "Деревянная стена" } },
        { "piece_chest", new[] { "Chest", "Сундук" } },
        { "piece_chestwood", new[] { "Chest", "Сундук" } },
        { "piece_firepit", new[] { "Campfire", "Костёр" } },
        { "piece_groundtorchwood", new[] { "Standing wood torch", "Деревянный факел" } },
        { "piece_portal", new[] { "Portal", "Портал" } },
        { "piece_portal_connected", new[] { "Connected", "Соединён" } },
        { "piece_portal_unconnected", new[] { "Not connected", "Не соединён" } },
        { "piece_smelter", new[] { "Smelter", "Плавильня" } },
        { "msg_fireadding", new[] { "Adding $1", "Добавлено: $1" } },
        { "msg_itsfull", new[] { "It's full", "Заполнено" } },
        { "msg_repaired", new[] { "$1 repaired", "$1: отремонтировано" } },
        { "msg_doesnotneedrepair", new[] { "$1 doesn't need repair", "$1: ремонт не нужен" } },
        { "msg_missingstation", new[] { "Requires a crafting station", "Нужен верстак" } },
        { "msg_missingrequirement", new[] { "Missing requirements", "Не хватает ресурсов" } },
        { "msg_added", new[] { "Added", "Добавлено" } },
        { "msg_cantaddmore", new[] { "Can't add more $1", "Больше $1 не добавить" } },
        { "msg_outof", new[] { "Out of", "Закончилось:" } },
        { "msg_donthaveany", new[] { "You don't have any", "У вас нет" } },
        { "msg_noprocessableitems", new[] { "You have nothing that can be processed", "Нечего перерабатывать" } },
        { "msg_wontwork", new[] { "It won't work", "Не работает" } },
        { "msg_wrongitem", new[] { "Wrong item", "Не тот предмет" } },
        { "msg_nomore", new[] { "You can't eat more $1", "Больше $1 не съесть" } },
        { "msg_isfull", new[] { "You are full", "Вы сыты" } },
    };

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    /// Replaces each $token with its text in the selected language; an unknown token stays.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Only "Russian" picks the second text, and every other language name gets English, while
        // the game loads the texts of whichever language is selected.
        int lang = m_language == "Russian" ? 1 : 0;
        return Regex.Replace(text, @"\$([A-Za-z_][A-Za-z0-9_]*)",
            m => s_texts.TryGetValue(m.Groups[1].Value, out var t) ? t[lang] : m.Value);
    }

    /// Localizes the token, then puts the (localized) words in for $1, $2, ...
    public string Localize(string token, params string[] words)
    {
        string text = Localize(token);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }

    /// Stand-in extra: back to English (tests).
    public static void Reset() => s_instance = null;
}
