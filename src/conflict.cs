namespace Nush
{
    /// <summary>競合ダイアログの選択。
    /// Overwrite=今回だけ上書き / Skip=今回だけスキップ / OverwriteAll=以降すべて上書き /
    /// SkipAll=以降すべてスキップ / Cancel=中止 / Newer=新しければ上書き / NewerAll=同左すべて /
    /// Rename=名前をつけて保存 / RenameAll=同左すべて（コマンド間で1つのアクションを共有）</summary>
    internal enum Conflict { Overwrite, Skip, OverwriteAll, SkipAll, Cancel, Newer, NewerAll, Rename, RenameAll }

    /// <summary>ログ欄の行の種類（色分け用）。Busy=…進行中…、Ok=✔、Error=エラー、Info=中立。</summary>
    internal enum LogLevel { Info, Ok, Busy, Error }
}
