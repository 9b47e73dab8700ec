/*
 * Holds the AI caution texts as Japanese and English constants and joins the short pair into one
 * bilingual line. Two helpers attach that line to a Grasshopper component as a Warning runtime
 * message. The direct helper tags it "[AI Direct]" and points to a terms document. The downstream
 * helper tags it "[AI Downstream]" and inserts the upstream component name it is given.
 */
namespace DalviZo.AI;

/// <summary>
/// AI 編集系コンポーネント / Msg_B01 が出力する「AI 倫理ガードレール」文言集。
/// 仕様書: 開発者向け_AI_Ethics_Guardrail.md
///
/// 文言変更時は本クラスを唯一の出典とする。
/// </summary>
public static class AIWarningMessages
{
    /// <summary>1 行版 (runtime message / GhJSON の Message フィールドに出力される短文)。</summary>
    public const string ShortJa = "AI は誤りを犯す可能性があります。設計内容は必ず設計者自身が確認してください。";
    /// <summary>
    /// English counterpart of ShortJa; ShortBilingual joins them Japanese first, then English, with
    /// " / " between.
    /// </summary>
    public const string ShortEn = "AI can make mistakes. Always verify the design as the responsible designer.";

    /// <summary>1 行 (bilingual 結合)。</summary>
    public const string ShortBilingual = ShortJa + " / " + ShortEn;

    /// <summary>規約参照版 (起動時 Msg_B01 で出力する長文)。</summary>
    public const string DetailedJa =
        "⚠️ AI 生成 / 編集に関する重要な注意\n" +
        "\n" +
        "本コンポーネントは AI による自動生成 / 編集機能を含みます。\n" +
        "AI は誤った提案・解釈をする可能性があり、その結果に対する法的・実務的責任は\n" +
        "AI 提供者・DalviZo 提供者ではなく、本ソフトウェアを使用する構造設計者本人にあります。\n" +
        "\n" +
        "必ず:\n" +
        "  1. AI が生成・編集した全てのデータを目視で確認\n" +
        "  2. Comp_I09 (Diff & Approval) で per-change 承認\n" +
        "  3. 解析・設計検討は構造設計者の責任で実施\n" +
        "  4. AI 出力をそのまま実施設計に反映しない\n" +
        "\n" +
        "「便利だから信頼する」ではなく「便利だからこそ厳しく確認する」が原則です。";

    /// <summary>
    /// English counterpart of DetailedJa with the same four numbered steps; neither detailed text
    /// is used by the two helper methods below, so callers read them directly.
    /// </summary>
    public const string DetailedEn =
        "⚠️ Important notice on AI generation / editing\n" +
        "\n" +
        "This component includes AI-driven generation / editing features.\n" +
        "AI can produce incorrect proposals or interpretations. The legal and practical\n" +
        "responsibility for those results lies with the structural designer who uses this\n" +
        "software — not with the AI provider or the DalviZo author.\n" +
        "\n" +
        "You MUST:\n" +
        "  1. Visually verify every AI-generated / edited data point\n" +
        "  2. Approve each change individually via Comp_I09 (Diff & Approval)\n" +
        "  3. Perform analysis / design review under your professional responsibility\n" +
        "  4. Never apply AI output directly to construction-ready design\n" +
        "\n" +
        "Principle: \"Useful, therefore verified strictly\" — not \"useful, therefore trusted\".";

    /// <summary>直接 AI 編集系コンポーネント (Comp_I03-I06) に runtime warning として出す場合の文言。</summary>
    public static void AddDirectAIWarning(Grasshopper.Kernel.GH_Component component)
    {
        // A null component is ignored rather than throwing, so callers need no null check of their
        // own.
        if (component == null) return;
        component.AddRuntimeMessage(
            Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
            "[AI Direct] " + ShortBilingual + " 詳細は規約 docs/AI_Terms_of_Use_v5.5.md を参照。");
    }

    /// <summary>AI データを上流に持つ系 (Comp_G* / I09 等) に runtime warning として出す場合の文言。</summary>
    public static void AddDownstreamAIWarning(Grasshopper.Kernel.GH_Component component, string upstreamComponentName)
    {
        // Same null guard; upstreamComponentName is interpolated as given, so a null name leaves
        // the parentheses empty.
        if (component == null) return;
        component.AddRuntimeMessage(
            Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
            $"[AI Downstream] 上流に AI 編集系コンポーネント ({upstreamComponentName}) が " +
            $"接続されている可能性があります。{ShortBilingual}");
    }
}
