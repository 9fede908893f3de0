/*
 * Supplies the Support screen's ticket strings to the shared Loc table. A module initializer
 * passes Loc.Register a single dictionary keyed by language code, and each language holds the same
 * five tickets.* keys. No startup code has to call Init itself.
 */
namespace DorlaZo.Mobile.Services;

// Loc strings for the Support (tickets) screen.
internal static class LocTickets
{
    /// <summary>
    /// ModuleInitializer makes the runtime call Init once, before any other code in this module
    /// touches a type or method, so these strings reach Loc before any screen in this assembly can
    /// ask for a tickets.* key. The attribute requires a static, parameterless, void-returning
    /// method that is reachable at module level, which is why both the method and its class are
    /// internal rather than private.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        // The outer keys are two-letter language codes, twelve in all, and each inner dictionary
        // repeats exactly the five key names of the en block. tickets.notSynced keeps the literal
        // {reason} token in every language, left in Latin form even inside Arabic, Persian and
        // Urdu text. A language or key added here should therefore copy the key names and that
        // token character for character from en, since only the text around them is translated.
        Loc.Register(new()
        {
            ["en"] = new()
            {
                ["tickets.status.resolved"] = "Resolved",
                ["tickets.created"] = "Created",
                ["tickets.updated"] = "Updated",
                ["tickets.notSynced"] = "Not synced to CRM: {reason}",
                ["tickets.attachment"] = "Attachment",
            },
            ["de"] = new()
            {
                ["tickets.status.resolved"] = "Gelöst",
                ["tickets.created"] = "Erstellt",
                ["tickets.updated"] = "Aktualisiert",
                ["tickets.notSynced"] = "Nicht mit dem CRM synchronisiert: {reason}",
                ["tickets.attachment"] = "Anhang",
            },
            ["es"] = new()
            {
                ["tickets.status.resolved"] = "Resuelto",
                ["tickets.created"] = "Creado",
                ["tickets.updated"] = "Actualizado",
                ["tickets.notSynced"] = "No sincronizado con el CRM: {reason}",
                ["tickets.attachment"] = "Adjunto",
            },
            ["pt"] = new()
            {
                ["tickets.status.resolved"] = "Resolvido",
                ["tickets.created"] = "Criado",
                ["tickets.updated"] = "Atualizado",
                ["tickets.notSynced"] = "Não sincronizado com o CRM: {reason}",
                ["tickets.attachment"] = "Anexo",
            },
            ["ru"] = new()
            {
                ["tickets.status.resolved"] = "Решён",
                ["tickets.created"] = "Создан",
                ["tickets.updated"] = "Обновлён",
                ["tickets.notSynced"] = "Не синхронизировано с CRM: {reason}",
                ["tickets.attachment"] = "Вложение",
            },
            ["zh"] = new()
            {
                ["tickets.status.resolved"] = "已解决",
                ["tickets.created"] = "创建",
                ["tickets.updated"] = "更新",
                ["tickets.notSynced"] = "未同步到 CRM：{reason}",
                ["tickets.attachment"] = "附件",
            },
            ["hi"] = new()
            {
                ["tickets.status.resolved"] = "समाधान हो गया",
                ["tickets.created"] = "निर्मित",
                ["tickets.updated"] = "अपडेट",
                ["tickets.notSynced"] = "CRM से सिंक नहीं हुआ: {reason}",
                ["tickets.attachment"] = "अनुलग्नक",
            },
            ["ar"] = new()
            {
                ["tickets.status.resolved"] = "تم الحل",
                ["tickets.created"] = "أُنشئت",
                ["tickets.updated"] = "آخر تحديث",
                ["tickets.notSynced"] = "لم تتم المزامنة مع CRM: {reason}",
                ["tickets.attachment"] = "مرفق",
            },
            ["fa"] = new()
            {
                ["tickets.status.resolved"] = "حل شد",
                ["tickets.created"] = "ایجاد",
                ["tickets.updated"] = "به‌روزرسانی",
                ["tickets.notSynced"] = "با CRM همگام‌سازی نشد: {reason}",
                ["tickets.attachment"] = "پیوست",
            },
            ["ur"] = new()
            {
                ["tickets.status.resolved"] = "حل ہو گیا",
                ["tickets.created"] = "تخلیق",
                ["tickets.updated"] = "تازہ کاری",
                ["tickets.notSynced"] = "CRM کے ساتھ ہم آہنگ نہیں ہوا: {reason}",
                ["tickets.attachment"] = "منسلکہ",
            },
            ["vi"] = new()
            {
                ["tickets.status.resolved"] = "Đã giải quyết",
                ["tickets.created"] = "Ngày tạo",
                ["tickets.updated"] = "Cập nhật",
                ["tickets.notSynced"] = "Chưa đồng bộ với CRM: {reason}",
                ["tickets.attachment"] = "Tệp đính kèm",
            },
            ["ka"] = new()
            {
                ["tickets.status.resolved"] = "გადაჭრილია",
                ["tickets.created"] = "შეიქმნა",
                ["tickets.updated"] = "განახლდა",
                ["tickets.notSynced"] = "CRM-თან სინქრონიზაცია ვერ მოხერხდა: {reason}",
                ["tickets.attachment"] = "დანართი",
            },
        });
    }
}
