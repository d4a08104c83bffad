/*
 * Holds, as one compile-time string, a complete phone-sized web page that remote-controls running
 * game clients through JSON endpoints on the page's own origin. The page opens on a pairing screen
 * unless a token is already stored in localStorage. After pairing it shows a stack of game-styled
 * windows whose scripts poll those endpoints on timers, and most loaders skip work while the tab
 * is hidden or no token is held. Every call goes through one fetch wrapper, which either sends the
 * bearer token or signs the request with a per-device key. A 401 answer clears the token and
 * returns to pairing.
 */
namespace SroRemote.CompanionApp
{
/// <summary>
/// The class is static and holds nothing but the constant, so the page exists only as compiled-in
/// text, and any change to markup, style or script needs a rebuild. The value is a C# raw string
/// literal opened and closed by three double quotes. Backslashes, regex escapes such as \d, and
/// single or double quotes inside the script stay literal. The text must never contain three double
/// quotes in a row. The literal is not interpolated, so CSS braces and JavaScript template braces
/// need no doubling. The closing delimiter sits at column zero, so no leading whitespace is trimmed
/// from any line.
/// </summary>
public static class WebUi
{
    /// <summary>
    /// sfetch is the one path for calls to the PC. Without window.SRO_SERVER it is a plain fetch.
    /// With it, the Authorization header is dropped and the bridge header is added. When a device
    /// id is held in token, a text is built from five parts joined by newlines: method, path plus
    /// query, millisecond timestamp, 12 random bytes as hex, and the hex SHA-256 of the body (or of
    /// an empty string for a GET). That text is signed with the stored ECDSA P-256 key and sent as
    /// X-Sro-Dev, X-Sro-Ts, X-Sro-Nonce and X-Sro-Sig. The signature covers the exact query string,
    /// so parameter order matters.
    /// </summary>
    public const string Html = """
<!doctype html>
<html lang="tr">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1, maximum-scale=1, user-scalable=no">
<title>SroRemote</title>
<style>
:root{--gold:#f3d27a;--cream:#e8dcb5;--dim:#9c927a;--rare:#ffd84a;--line:#6b5631}
*{box-sizing:border-box;-webkit-tap-highlight-color:transparent}
html{background:#0b0b0b;min-height:100%}
body{margin:0 auto;color:var(--cream);font:12px/1.35 Tahoma,Verdana,"Segoe UI",sans-serif;padding:10px 8px 40px;max-width:420px;user-select:none}
img{image-rendering:pixelated}
.hidden{display:none!important}
.win{position:relative;padding:28px 14px 14px;margin:0 0 10px;min-height:60px}
.f{position:absolute;pointer-events:none;background-repeat:no-repeat}
.f-lu,.f-ru,.f-ld,.f-rd{width:42px;height:42px}
.f-lu{left:0;top:0}.f-ru{right:0;top:0}.f-ld{left:0;bottom:0}.f-rd{right:0;bottom:0}
.f-mu{left:42px;right:42px;top:0;height:8px;background-repeat:repeat-x}
.f-md{left:42px;right:42px;bottom:0;height:8px;background-repeat:repeat-x}
.f-ls{left:0;top:42px;bottom:42px;width:8px;background-repeat:repeat-y}
.f-rs{right:0;top:42px;bottom:42px;width:8px;background-repeat:repeat-y}
.wtitle{position:absolute;top:9px;left:0;right:0;text-align:center;color:var(--gold);font-weight:bold;text-shadow:1px 1px 0 #000}
.row{display:flex;gap:6px;align-items:center}.sp{justify-content:space-between}
.mut{color:var(--dim);font-size:11px}
.warnc{color:#ff9a7a}.okc{color:#8fe08a}
.name{color:#fff;font-weight:bold;font-size:13px}.lv{color:var(--gold)}
.dot{width:8px;height:8px;border-radius:50%;background:#8a1f1f;display:inline-block;margin-right:5px;box-shadow:0 0 4px #000}.dot.on{background:#3fcf5a}
.bar{position:relative;height:14px;margin-top:5px;background:#120d08;border:1px solid var(--line);box-shadow:inset 0 0 3px #000}
.bar>i{position:absolute;left:0;top:0;bottom:0;transition:width .4s}
.bar.hp>i{background:linear-gradient(#e6513f,#a01a10 60%,#6d0f08)}.bar.mp>i{background:linear-gradient(#5d88f0,#2140a8 60%,#132a73)}
.bar>span{position:relative;display:block;text-align:center;font-size:11px;line-height:12px;color:#fff;text-shadow:1px 1px 0 #000}
input,select{background:#0d0b08;border:1px solid var(--line);color:var(--cream);padding:7px 8px;font:12px Tahoma,sans-serif;width:100%;outline:none}
select{width:auto;padding:6px 4px}
input:focus{border-color:#c9a24f}
.btn{height:28px;min-width:64px;border:0;padding:0 10px;color:var(--gold);font:bold 12px Tahoma,sans-serif;text-shadow:1px 1px 0 #000;cursor:pointer;background-size:100% 100%;background-repeat:no-repeat;white-space:nowrap}
.btn.sm{height:24px;min-width:0;font-size:11px}
.btn:disabled{color:#7b6f55;cursor:default}

/* characters */
.chars{display:flex;flex-direction:column;gap:4px}
.char{display:flex;align-items:center;gap:8px;padding:5px 8px;border:1px solid #2e2a22;background:rgba(0,0,0,.45);cursor:pointer}
.char.sel{border-color:#e8c25a;box-shadow:0 0 6px rgba(232,194,90,.6)}
.char.off{opacity:.55}
.char .g{margin-left:auto;text-align:right}

/* alchemy */
.atabs{display:flex;gap:2px;margin:0 0 -2px 10px;position:relative;z-index:1}
.atab{width:80px;height:24px;border:0;background-color:transparent;background-repeat:no-repeat;color:#c9b98e;font:bold 11px Tahoma,sans-serif;text-shadow:1px 1px 0 #000;cursor:pointer;padding:0}
.atab.on{color:var(--gold)}
.alcm-wrap{margin:0 0 10px;position:relative}
.alcm{position:relative;width:376px;height:252px;transform-origin:0 0}
.alcm-body{position:absolute;left:0;top:0;width:376px;height:192px;background-repeat:no-repeat}
.aslot{position:absolute;width:36px;height:36px;display:flex;align-items:center;justify-content:center;cursor:pointer}
.aslot img{width:32px;height:32px}
.aslot .cnt{position:absolute;right:1px;bottom:0;font-size:10px;color:#fff;text-shadow:1px 1px 0 #000,-1px -1px 0 #000}
.aslot.empty{opacity:0}
.fx{position:absolute;left:11px;top:7px;width:128px;height:128px;background-size:512px 512px;mix-blend-mode:screen;pointer-events:none;display:none}
.abtn{position:absolute;left:132px;top:143px;width:112px;height:28px;border:0;padding:0;background-color:transparent;background-repeat:no-repeat;color:var(--gold);font:bold 12px Tahoma,sans-serif;text-shadow:1px 1px 0 #000;cursor:pointer}
.abtn:disabled{cursor:default;color:#7b6f55}
.parch{position:absolute;left:0;top:192px;width:376px;height:60px;background-repeat:no-repeat;background-position:0 -86px;padding:8px 22px;color:#3b2a12;font-size:11px;line-height:14px;overflow:hidden}
.parch b{color:#1d1206}.parch .warn{color:#8a1d0d}
.parch .pick{display:inline-flex;align-items:center;gap:2px;margin:1px 3px 0 0;padding:1px 4px 1px 1px;border:1px solid #8a6d3b;background:rgba(255,255,255,.35);cursor:pointer;vertical-align:middle}
.parch .pick img{width:18px;height:18px}
/* last result, shown on the alchemy window for 30 s */
.alres{position:absolute;left:150px;top:96px;width:214px;padding:4px 6px;text-align:center;background:rgba(0,0,0,.78);border:1px solid #c9a24f;color:#fff;font:bold 13px Tahoma,sans-serif;text-shadow:1px 1px 0 #000;pointer-events:none;transition:opacity .6s}
.alres.ok{color:#9dff8a;border-color:#58c74a}.alres.bad{color:#ff8a7a;border-color:#c7584a}
.alres small{display:block;font:11px Tahoma,sans-serif;color:#d9cfb0}
/* bag picker (change elixir / powder / stone / item) */
#pickWrap{position:fixed;inset:0;background:rgba(0,0,0,.45);display:flex;align-items:center;justify-content:center;z-index:8}
.pk{width:min(400px,96vw);max-height:92vh;overflow:auto;background:rgba(6,10,20,.95);border:1px solid #7d7d7d;box-shadow:0 4px 18px #000;padding:8px}
.pk .grid .cell.dim{opacity:.35}
.pk .grid .cell.cand{border-color:#58c74a;box-shadow:0 0 5px #58c74a,inset 0 0 4px #000}
.pk .grid .cell.cur{border-color:#e8c25a;box-shadow:0 0 7px #e8c25a,inset 0 0 4px #000}
.pk .cur-line{min-height:18px;margin:4px 0 6px;font-size:11px}

/* inventory */
.grid{display:grid;grid-template-columns:repeat(auto-fill,38px);gap:2px;justify-content:center}
.grid>span{grid-column:1/-1;text-align:center;padding:10px 0}
.cell{position:relative;width:38px;height:38px;background:#070707;border:1px solid #2e2a22;box-shadow:inset 0 0 0 1px #000,inset 0 0 6px #000;display:flex;align-items:center;justify-content:center;cursor:pointer}
.cell img{width:32px;height:32px}
.cnt{position:absolute;right:2px;bottom:0;font-size:10px;color:#fff;text-shadow:1px 1px 0 #000,-1px -1px 0 #000,1px -1px 0 #000,-1px 1px 0 #000}
.pl{position:absolute;left:2px;top:0;font-size:10px;color:#ffe27a;text-shadow:1px 1px 0 #000,-1px -1px 0 #000}
.cell.sel{border-color:#e8c25a;box-shadow:0 0 6px #e8c25a,inset 0 0 4px #000}
.cell.mat{border-color:#5aa7e8;box-shadow:0 0 6px #5aa7e8,inset 0 0 4px #000}
/* SRO-style inventory: 4x8 bag pages on the left, worn equipment 2x6 on the right, gold at the bottom */
.invtop{display:flex;align-items:flex-end;gap:4px;margin:-2px 0 4px}
.ptab{border:1px solid #6b5631;border-bottom:0;background:#14110c;color:#9c927a;font:bold 11px Tahoma,sans-serif;padding:5px 10px;cursor:pointer}
.ptab.on{background:#2a2216;color:var(--gold)}
.invcount{margin-left:auto;color:var(--cream);font-weight:bold}
.invbody{display:flex;gap:6px}
.bagpane,.eqpane{border:1px solid #6b5631;background:rgba(0,0,0,.45);padding:4px}
.bagpane{flex:1}.eqpane{width:36%}
.grid4,.grid2{display:grid;gap:3px}
.grid4{grid-template-columns:repeat(4,1fr)}.grid2{grid-template-columns:repeat(2,1fr)}
.grid4 .cell,.grid2 .cell{width:auto;height:auto;aspect-ratio:1}
.grid4 .cell img,.grid2 .cell img{width:82%;height:82%}
.cell.rare{border-color:#8e5bd6;box-shadow:0 0 4px #8e5bd6,inset 0 0 4px #000}
.cell .pl{font-size:12px;font-weight:bold;color:#ffd84a}
.cell .cnt{font-size:11px;font-weight:bold;color:#ffe27a}
.cell.eqempty{background-size:100% 100%;opacity:.45}
.goldbar{margin-top:6px;padding:5px 8px;border:1px solid #6b5631;background:rgba(0,0,0,.5);display:flex;align-items:center;gap:6px;font-size:14px}
.coin{width:16px;height:16px;border-radius:50%;background:radial-gradient(circle at 35% 35%,#ffe9a0,#d9a520 60%,#8a5d0a);box-shadow:0 0 2px #000}
.goldbar b{color:#ffd84a}
/* nearby players: rows on pt_slot, the chosen one in the game's target window tw_type1 */
.plist{display:flex;flex-direction:column;gap:2px;max-height:260px;overflow:auto}
.plrow{position:relative;height:36px;background-size:100% 100%;background-repeat:no-repeat;display:flex;align-items:center;gap:8px;padding:0 10px 0 4px;cursor:pointer}
.plrow .gem{width:28px;height:28px;background-size:20px 20px;background-repeat:no-repeat;background-position:center}
.plrow .nm{color:#fff;font-weight:bold;flex:1;text-shadow:1px 1px 0 #000}
.plrow .ds{color:#c8bd9a;font-size:11px}
.plrow.on{outline:1px solid #e8c25a}
.plrow .nmw{flex:1;min-width:0;display:flex;flex-direction:row;align-items:baseline;gap:6px;overflow:hidden}
.plrow .nmw .nm{flex:none}
.plrow .st{color:#ffd65a;font-size:10px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.plrow .stbtn{flex:none}
.tgtwrap{margin:0 0 6px}
.tgt{position:relative;width:200px;height:72px;margin:0 auto;background-repeat:no-repeat}
.tgtgem{position:absolute;left:4px;top:4px;width:28px;height:28px;background-size:20px 20px;background-repeat:no-repeat;background-position:center}
.tgtname{position:absolute;left:38px;top:9px;right:12px;color:#fff;font-weight:bold;text-shadow:1px 1px 0 #000;white-space:nowrap;overflow:hidden}
.tgtbar{position:absolute;left:14px;right:14px;top:44px;height:12px}
.tgtbar span{position:absolute;inset:0;text-align:center;font-size:10px;line-height:12px;color:#e8dcb5;text-shadow:1px 1px 0 #000}
.ptybar{display:flex;align-items:center;gap:5px;margin-top:8px;padding:5px 6px;background-size:100% 100%;background-repeat:no-repeat}
.ptytitle{color:var(--gold);font-weight:bold;margin-right:auto;text-shadow:1px 1px 0 #000}
.ptybar select{padding:3px 2px;font-size:11px}
.ptybar{flex-wrap:wrap}
.ck{display:inline-flex !important;flex-direction:row !important;align-items:center;gap:3px;font-size:11px;color:#ddd;white-space:nowrap;width:auto !important}
.ck input{width:auto !important;margin:0;flex:none}
.pmform label{display:flex;align-items:center;gap:6px}
.pmform select,.pmform input[type=number]{width:auto}
.ptyinfo{color:#c8bd9a;font-size:11px;margin-bottom:4px}
.reqbar{display:flex;align-items:center;gap:6px;padding:6px;margin-bottom:6px;border:1px solid #e8c25a;background:rgba(40,30,5,.7);color:#ffd84a;font-size:12px}
.reqbar span{flex:1}
.qlist{display:grid;grid-template-columns:1fr 1fr;gap:4px}
@media (max-width:520px){.qlist{grid-template-columns:1fr}}
.qm{position:relative;height:52px;background-size:100% 100%;background-repeat:no-repeat;cursor:pointer;padding:4px 6px 4px 52px}
.qm.on{outline:1px solid #e8c25a}
.qm.empty{opacity:.35;cursor:default}
.qm .face{position:absolute;left:5px;top:5px;width:42px;height:42px;background-size:100% 100%}
.qm .flag{position:absolute;left:36px;top:2px;width:14px;height:14px;background-size:100% 100%}
.qm .nm{color:#fff;font-weight:bold;font-size:12px;text-shadow:1px 1px 0 #000;white-space:nowrap;overflow:hidden}
.qm .lv{color:#c8bd9a;font-size:10px;margin-left:4px;font-weight:normal}
.qm .bar{height:6px;margin-top:3px;background:#111;position:relative}
.qm .bar i{position:absolute;left:0;top:0;bottom:0;background-size:100% 100%}
.qm .ds{position:absolute;right:6px;top:4px;color:#c8bd9a;font-size:10px}
.qacts{display:flex;align-items:center;gap:4px;margin-top:6px;flex-wrap:wrap}
.qacts b{color:#ffd84a;margin-right:auto}
.pmatch{margin-top:10px;border-top:1px solid #5a4a2a;padding-top:6px}
.pmhead{display:flex;justify-content:space-between;align-items:center}
.pmform{display:flex;flex-direction:column;gap:4px;margin-top:4px;font-size:11px;color:#ddd}
.pmform input[type=number]{width:56px}
.pmreq{display:flex;align-items:center;gap:6px;padding:4px;margin-top:4px;background:rgba(0,0,0,.35);font-size:12px}
.pmreq span{flex:1}
.ptbtn{width:52px;height:22px;border:0;background-size:100% 100%;background-repeat:no-repeat;color:#f3d27a;font:bold 11px Tahoma,sans-serif;text-shadow:1px 1px 0 #000;cursor:pointer}
/* exchange: our offered items on exc_box frames */
.svlist{display:flex;flex-direction:column;gap:4px;margin-top:6px;max-height:320px;overflow-y:auto}
.topbar{position:sticky;top:0;z-index:50;margin:-10px -8px 8px;padding:6px 10px;background:rgba(10,8,5,.94);border-bottom:1px solid var(--line);box-shadow:0 2px 6px #000}
.topbar .tb1,.topbar .tb2{display:flex;align-items:center;gap:8px}
.topbar .tb1 .name{flex:none}.topbar #tbZone{flex:1;min-width:0;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.tbgold{color:var(--gold);flex:none}
.mini{flex:1;height:6px;background:#120d08;border:1px solid var(--line);position:relative}
.mini>i{position:absolute;left:0;top:0;bottom:0;width:0;transition:width .4s}
.mini.hp>i{background:#c23a2a}.mini.mp>i{background:#3557c4}
.topbar #tbRate{flex:none}
.tbev{font-size:11px;color:#9fe0ff;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;min-height:14px}
.tabbar{display:flex;gap:3px;flex-wrap:wrap;margin:5px 0 0}
.tabbar .btn{flex:1 1 22%;padding:0 4px;color:var(--cream)}
.tabbar .btn.on{color:#fff;filter:brightness(1.35) saturate(1.2);box-shadow:0 0 0 1px var(--gold)}
.win.tabhide,.win.userhide,.lyblock.tabhide,.lyblock.userhide{display:none!important}
.lylist{display:flex;flex-direction:column;gap:2px}
.lyrow{display:flex;align-items:center;gap:6px;padding:2px 4px;background:rgba(255,255,255,.04);font-size:11px}
.lyrow label{flex:1}.lyrow .mut{flex:none}
.lyrow .btn{width:30px;padding:0}
.chart{margin-top:8px}.chart .ct{display:flex;justify-content:space-between;font-size:11px;color:var(--dim)}
.chart .ct b{color:#fff;font-weight:bold}
.chart svg{display:block;width:100%;height:90px;touch-action:none}
.chart .tip{position:absolute;pointer-events:none;background:#0d0b08;border:1px solid var(--line);padding:2px 5px;font-size:11px;color:#fff;white-space:nowrap;transform:translate(-50%,-110%)}
.drv{color:#ffd65a}
.mkd{position:absolute;transform:translate(-50%,-50%);color:#ff5a4a;font:bold 13px Tahoma,sans-serif;text-shadow:0 0 2px #000,1px 1px 0 #000;pointer-events:auto}
.ovlist{display:flex;flex-direction:column;gap:3px}
.ovrow{display:grid;grid-template-columns:1fr auto;gap:2px 8px;padding:4px 6px;border:1px solid rgba(255,255,255,.08);border-radius:3px;font-size:11px;cursor:pointer}
.ovrow.sel{outline:1px solid #e8c25a}.ovrow.off{opacity:.55}
.ovrow .n{color:#fff;font-weight:bold}.ovrow .r{text-align:right;color:#c8bd9a}
.ovrow .s{grid-column:1/3;color:#c8bd9a}.ovrow .e{grid-column:1/3;color:#9fe0ff;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.ssgrid{display:grid;grid-template-columns:1fr 1fr;gap:4px 10px;margin-top:6px;font-size:12px}
.ssgrid span{color:#c8bd9a}.ssgrid b{color:#fff;display:block}
.oslist{display:flex;flex-direction:column;gap:2px;max-height:180px;overflow-y:auto;font-size:11px}
.osrow{display:flex;justify-content:space-between;gap:6px;padding:2px 4px;background:rgba(255,255,255,.04)}
.mklist{display:flex;flex-direction:column;gap:4px;max-height:360px;overflow-y:auto}
.mkitem{border:1px solid rgba(255,255,255,.08);border-radius:3px;padding:3px 5px;font-size:11px}
.mkitem .h{display:flex;align-items:center;gap:6px;color:#fff;font-weight:bold}
.mkitem .h img{width:22px;height:22px}
.mkitem .o{display:grid;grid-template-columns:1fr auto auto;gap:0 8px;color:#c8bd9a}
.mkitem .o .best{color:#7dff8a}
.nfrow.stuck{border-color:#ff7b3a}.nfrow.drop{border-color:#7dff8a}.nfrow.buff{border-color:#7dd3ff}.nfrow.keyword{border-color:#ff9be0}.nfrow.bag{border-color:#ffa94d}.nfrow.pots{border-color:#ff5c8a}
.contact{margin-top:10px;text-align:center;font-size:11px;color:var(--dim)}.contact b{color:#8fc8ff}
.foot{margin:14px 0 4px;text-align:center;font-size:11px;color:var(--dim)}.foot b{color:#8fc8ff}
.flags{display:inline-flex;gap:4px;flex:none}
.flag{padding:1px;border:1px solid transparent;background:none;cursor:pointer;line-height:0;opacity:.55}
.flag.on{border-color:var(--gold);opacity:1}
.flag svg{display:block}
#trustDlg{position:fixed;inset:0;z-index:200;background:rgba(0,0,0,.7);display:flex;align-items:center;justify-content:center;padding:16px}
#trustDlg.hidden{display:none}
.trustbox{background:#120d08;border:1px solid var(--gold);box-shadow:0 0 18px #000;padding:14px;max-width:360px;width:100%;text-align:center}
.nflist{display:flex;flex-direction:column;gap:2px;max-height:240px;overflow-y:auto}
.nfrow{font-size:11px;padding:3px 4px;border-left:3px solid #888;background:rgba(255,255,255,.04)}
.nfrow.pm{border-color:#9fffe0}.nfrow.sale{border-color:#ffd65a}.nfrow.death{border-color:#ff6a5a}.nfrow.dc{border-color:#c0a0ff}
.nfrow .t{color:#c8bd9a;margin-right:6px}
.sxlist{display:flex;flex-direction:column;gap:2px;margin-top:4px;max-height:260px;overflow-y:auto}
.sxrow{display:flex;align-items:center;gap:6px;padding:3px 4px;border:1px solid rgba(255,255,255,.08);border-radius:3px;font-size:11px}
.sxrow.on{outline:1px solid #e8c25a}
.sxrow .sxt{flex:1;min-width:0;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.sxrow .sxt b{color:#fff}
.sxrow .sxt i{color:#ffd65a;font-style:normal;margin-left:6px}
.sxrow .ds{color:#c8bd9a;flex:none}
.svrow{display:flex;align-items:center;gap:6px;padding:3px;border:1px solid rgba(255,255,255,.08);border-radius:3px}
.svrow .svtxt{flex:1;min-width:0;font-size:11px;line-height:1.35;overflow:hidden;text-overflow:ellipsis}
.exgrid{display:grid;grid-template-columns:repeat(6,38px);justify-content:center;gap:3px;margin-top:6px;min-height:40px}
/* stall: 10 slots like the game (stl_slot_02 = icon + purple name bar + price row) */
.sthead{display:flex;align-items:center;gap:6px}
.sticon{width:24px;height:24px;background-size:100% 100%;flex:none}
.stgrid{display:grid;grid-template-columns:1fr 1fr;gap:3px;margin-top:6px}
.stslot{position:relative;aspect-ratio:208/44;background-size:100% 100%;background-repeat:no-repeat;cursor:pointer}
.stslot img{position:absolute;left:3.5%;top:9%;height:82%;aspect-ratio:1}
.stslot .sn{position:absolute;left:22%;right:3%;top:6%;height:44%;color:#fff;font-size:11px;font-weight:bold;white-space:nowrap;overflow:hidden;text-shadow:1px 1px 0 #000;display:flex;align-items:center}
.stslot .sp2{position:absolute;left:22%;right:3%;bottom:6%;height:40%;color:#ffd84a;font-size:11px;display:flex;align-items:center;text-shadow:1px 1px 0 #000}
.stslot .cnt{right:auto;left:4%;bottom:6%}
.stslot.empty .sn{color:#8c8270;font-weight:normal}

/* item tooltip (game style) */
#tipWrap{position:fixed;inset:0;background:rgba(0,0,0,.35);display:flex;align-items:center;justify-content:center;z-index:8}
.tt{width:min(300px,92vw);background:rgba(6,10,20,.94);border:1px solid #7d7d7d;outline:1px solid #000;box-shadow:0 0 0 1px #3a3a3a inset,0 4px 18px #000;padding:8px 10px;color:#fff;font-size:12px}
.tt .hd{display:flex;gap:8px;align-items:center;margin-bottom:6px}
.tt .hd img{width:32px;height:32px;border:1px solid #444}
.tt .nm{font-weight:bold;font-size:13px}
.tt .nm.rare{color:var(--rare)}
.tt .sx{color:#ffcf4a;font-size:11px}
.tt .ln{display:flex;justify-content:space-between;padding:1px 0}
.tt .ln span:first-child{color:#c8c8c8}
.tt .sepr{height:1px;background:#3a3a3a;margin:5px 0}
.tt .blue{color:#7fb7ff}.tt .red{color:#ff6b6b}
.tt .acts{display:flex;gap:6px;justify-content:flex-end;margin-top:8px;flex-wrap:wrap}
.tt .qty{display:flex;gap:4px;align-items:center;flex-wrap:wrap;margin:6px 0}
.tt .rv{display:flex;flex-direction:column;gap:6px;margin:8px 0}
.tt .rvlist{display:flex;flex-direction:column;gap:4px;max-height:50vh;overflow:auto;margin:6px 0}
.tt .rvlist .btn{text-align:left}
.tt .btn.dis{opacity:.45}
.tt .gbox{background-size:100% 100%;padding:8px;margin:6px 0}
.tt .gbox textarea{width:100%;min-height:60px;background:transparent;border:0;color:#fff;resize:vertical;font:inherit;outline:none}
.tt .qty input{width:70px;text-align:center}
.tt .ln input{max-width:150px}
.exgold{display:flex;gap:4px;align-items:center;justify-content:center;margin-top:6px}
.exgold input{width:130px}
.exside{color:#c8bd9a;font-size:11px;margin-top:6px}
.exside b{color:#ffd84a}

/* setup: folder browser */
.fb{margin-top:6px;background:rgba(0,0,0,.35);border:1px solid #3a3226;padding:6px}
.fb input{flex:1}
.fblist{max-height:260px;overflow:auto;font-size:12px}
.fblist div{padding:4px 6px;cursor:pointer;border-bottom:1px solid #2a241a;color:#e8e0c8}
.fblist div:hover{background:#2a2216}
.fblist div.game{color:#9cff7a}
#fbUse.dis{opacity:.45}

.dirs{display:flex;flex-direction:column;gap:3px;margin:6px 0;font-size:12px}
.dirs .dir{display:flex;align-items:center;gap:6px;padding:4px 6px;background:rgba(0,0,0,.3);border:1px solid transparent}
.dirs .dir.main{border-color:#6a5a2a}
.dirs .dir span:first-child{flex:1;min-width:0;color:#fff;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.dirs .dir .okc,.dirs .dir .warnc{font-size:10px;flex:none}

/* setup: client exe list */
.exes{display:flex;flex-direction:column;gap:2px;margin-top:4px;font-size:12px}
.exes .exe{display:flex;align-items:center;gap:6px;padding:3px 5px;background:rgba(0,0,0,.3);cursor:pointer}
.exes .exe span:nth-child(2){flex:1;color:#fff}
.exes .exe.no{opacity:.5;cursor:default}
.exes input{width:auto;margin:0}

/* character info */
.bar.exp>i{background:linear-gradient(#ffe07a,#c79a1c 60%,#7a5b08)}
.bar.spx>i{background:linear-gradient(#b4f07a,#5a9a1c 60%,#2f5a08)}
.cstats{display:grid;grid-template-columns:1fr 1fr;gap:2px 12px;margin-top:6px;font-size:12px}
.cstats div{display:flex;justify-content:space-between;border-bottom:1px solid #2e2a22;padding:2px 0}
.cstats span:first-child{color:#c8bd9a}.cstats b{color:#fff;font-weight:normal}
.buffs{display:flex;flex-direction:column;gap:3px;margin-top:6px}
.buff{display:flex;align-items:center;gap:6px;background:rgba(0,0,0,.35);padding:3px 5px;font-size:12px}
.buff img{width:26px;height:26px;border:1px solid #444;flex:none}
.buff .bn{flex:1;min-width:0}
.buff .bn div:first-child{white-space:nowrap;overflow:hidden;text-overflow:ellipsis;color:#fff}
.buff .bt{color:#9fd8ff;font-size:11px}
.buff button{flex:none}

/* map: the game's minimap tiles (Media.pk2 minimap\XxY.ddj), north up */
.mapv{position:relative;height:340px;overflow:hidden;background:#0d1d26;border:1px solid #2e2a22;touch-action:none;cursor:crosshair;user-select:none}
.mapv .tiles,.mapv .marks{position:absolute;inset:0}
.mapv .tiles img{position:absolute;image-rendering:auto;pointer-events:none}
.mapv .mk{position:absolute;transform:translate(-50%,-50%);pointer-events:none;background-size:100% 100%;background-repeat:no-repeat}
.mapv .mk.me{width:22px;height:22px;z-index:3;filter:drop-shadow(0 0 2px #000)}
.mapv .mk.pt{width:12px;height:12px;z-index:2}
.mapv .mk.pt.edge{opacity:.7}
.mapv .mk.tg{width:20px;height:20px;z-index:1}
.mapv .lbl{position:absolute;transform:translate(-50%,-160%);color:#9cff7a;font:bold 11px Tahoma,sans-serif;text-shadow:1px 1px 0 #000,-1px -1px 0 #000;white-space:nowrap;pointer-events:none;z-index:2}
.mapv .lbl.me{color:#fff}
.mapv .lbl.pt{transform:translate(-50%,60%)}
.mapv .mk.npc,.mapv .mk.op{width:9px;height:9px;z-index:1}
.mapv .lbl.npc{color:#d8d8d8;font-weight:normal;font-size:10px;transform:translate(-50%,70%);z-index:1}
.mapv .lbl.npc.shop{color:#ffd84a}
.mapv .lbl.op{color:#7fc8ff;font-weight:normal;font-size:10px;transform:translate(-50%,70%);z-index:1}
.mapv .zm{position:absolute;right:6px;top:6px;display:flex;flex-direction:column;gap:3px;z-index:4}
.mapv .zm button{width:22px;height:22px;border:0;background-size:100% 100%;cursor:pointer;background-color:transparent}
.mapv .msg{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;color:#c8bd9a;text-align:center;padding:20px;z-index:5;background:rgba(0,0,0,.55)}
.mapbar{display:flex;justify-content:space-between;align-items:center;gap:6px;margin-top:5px;font-size:11px;color:#c8bd9a;flex-wrap:wrap}
.mapbar b{color:#fff}
.mapbar .btn.dis{opacity:.5}

/* chat (game style) */
.chat{background:rgba(0,0,0,.55);border:1px solid #2e2a22;height:190px;overflow-y:auto;padding:4px 6px;font-size:12px;user-select:text}
.chat .l{padding:1px 0;word-break:break-word;text-shadow:1px 1px 0 #000}
.c-all{color:#ffffff}.c-pm{color:#43d6ff}.c-party{color:#7cff6b}.c-guild{color:#ffde59}.c-union{color:#ff9f43}.c-sys{color:#b9a98a;font-style:italic}
.ctabs{display:flex;gap:8px;flex-wrap:wrap;margin:0 0 5px}
.ctabs label{display:flex;align-items:center;gap:3px;cursor:pointer;font-size:11px}
.ctabs input{width:auto;margin:0}
.chat .l[data-who]{cursor:pointer}
.chat .t{color:#8a8f99;font-size:10px;margin-right:4px}
.pmhead{display:flex;align-items:center;gap:6px;margin:0 0 5px;color:#9ffffe;font-weight:bold}
.pmlist{background:rgba(6,10,20,.96);border:1px solid #7d7d7d;margin:0 0 5px;max-height:160px;overflow:auto}
.pmlist div{padding:5px 8px;cursor:pointer;color:#9ffffe;display:flex;justify-content:space-between}
.pmlist div:hover,.pmlist div.on{background:#1d2a3c}
.badge{display:inline-block;background:#9ffffe;color:#001014;border-radius:8px;padding:0 5px;font-size:10px;font-weight:bold;margin-left:4px}
#toast{position:fixed;left:50%;bottom:16px;transform:translateX(-50%);background:rgba(10,8,5,.92);border:1px solid var(--line);color:var(--cream);padding:8px 14px;max-width:90%;display:none;z-index:9}
.big{font-size:18px;letter-spacing:6px;text-align:center}
.path{word-break:break-all;color:#fff}
</style>
</head>
<body>

<!-- this PC only: client folder -->
<div id="setup" class="win hidden" data-title="Oyun Clienti">
  <div class="ptytitle">1. Oyun klasörleri</div>
  <div class="mut" id="setupHint">Oyunun kurulu olduğu klasörü göster. SroRemote sadece burada eklediğin klasörlerden açılan clientlerle çalışır (exe adı ve sunucu adresi fark etmez).</div>
  <div class="dirs" id="setupDirs"></div>
  <div class="path" id="setupDir" style="margin:6px 0;display:none">—</div>
  <div class="mut" id="setupState"></div>
  <div class="row" style="margin-top:6px;justify-content:center;gap:4px"><button class="btn" id="pickDir">Klasör Ekle</button><button class="btn sm" id="pickNative" title="Windows'un kendi klasör penceresi (arkada açılabilir)">Windows penceresi</button></div>
  <div class="fb hidden" id="fb">
    <div class="row" style="gap:4px"><input id="fbPath" placeholder="Klasör yolunu yapıştır, örn. C:\Oyunlar\vSRO Client"><button class="btn sm" id="fbGo">Git</button></div>
    <div class="mut" id="fbCur" style="margin:4px 0;font-size:11px"></div>
    <div class="fblist" id="fbList"></div>
    <div class="row" style="gap:4px;justify-content:center;margin-top:6px"><button class="btn sm" id="fbUse">Bu klasörü kullan</button><button class="btn sm" id="fbClose">Kapat</button></div>
  </div>
  <div class="ptytitle" style="margin-top:10px">2. Client exe</div>
  <div class="mut" style="font-size:11px">Adı ne olursa olsun (sro_client.exe, dogan_client.exe…) SroRemote exe'nin içinden bu sunucunun clienti olup olmadığını anlar.</div>
  <div id="setupExes" class="exes"></div>
  <div class="ptytitle" style="margin-top:10px">3. Karakter</div>
  <div class="mut" style="font-size:11px">Açık clientler aşağıdaki "Karakterler" penceresinde nick'leriyle listelenir; kontrol etmek istediğini oradan seç.</div>
</div>

<!-- pairing -->
<div id="pair" class="hidden">
  <div class="win" data-title="SroRemote · Eşleştir">
    <div id="pairFlags" style="text-align:right;margin:-4px 0 4px"></div>
    <div class="mut" style="margin-bottom:6px">PC'deki SroRemote penceresinde (Telefon Bağlantısı) görünen 9 haneli kodu ve şifreyi gir. Sonra PC'de "Cihaza güven"e basılınca bağlanırsın.</div>
    <input id="code" class="big" inputmode="numeric" maxlength="9" placeholder="_________" autocomplete="one-time-code">
    <input id="pairPin" class="hidden" type="password" maxlength="32" placeholder="Şifre" autocomplete="current-password" style="margin-top:6px;text-align:center">
    <div class="mut hidden" id="pairWait" style="margin-top:8px;text-align:center;color:#ffd65a">PC'de onay bekleniyor… (SroRemote'ta "Cihaza güven")</div>
    <div class="contact">İletişim: <b>Discord: Calbezo</b></div>
    <div class="row" style="margin-top:8px;justify-content:center">
      <button class="btn" id="pairBtn">Eşleştir</button>
      <button class="btn hidden" id="autoPair">Bu PC'de eşleştir</button>
    </div>
  </div>
</div>

<div id="app" class="hidden">
  <!-- 3. summary strip, stays on top while scrolling -->
  <div id="topbar" class="topbar">
    <div class="tb1"><span id="tbName" class="name">—</span><span id="tbZone" class="mut"></span><span id="tbGold" class="tbgold"></span><span id="tbFlags"></span></div>
    <div class="tb2"><div class="mini hp"><i id="tbHp"></i></div><div class="mini mp"><i id="tbMp"></i></div><span id="tbRate" class="mut"></span></div>
    <div id="tbEvent" class="tbev"></div>
    <!-- 1. tabs (which windows show); inside the strip so they stay on top while scrolling -->
    <div id="tabbar" class="tabbar"></div>
  </div>

  <div class="win" data-title="Karakterler">
    <div class="chars" id="chars"><span class="mut">Aranıyor…</span></div>
  </div>

  <!-- 7. every client at a glance (refreshes every 5 s); a row selects that character -->
  <div class="win" data-title="Tüm Karakterler (özet)">
    <div id="ovList" class="ovlist"><span class="mut">Yükleniyor…</span></div>
  </div>


  <!-- 4. charts: last hours of EXP, gold and potions (one series per chart, one axis each) -->
  <div class="win" data-title="Grafikler">
    <div class="row sp"><span class="mut" id="chMeta">—</span>
      <span class="row" style="gap:4px"><button class="btn sm" data-ch="60">1 sa</button><button class="btn sm" data-ch="180">3 sa</button><button class="btn sm" data-ch="360">6 sa</button></span></div>
    <div id="chBox"></div>
  </div>

  <!-- 8. drops + 11. deaths -->
  <div class="win" data-title="Drop &amp; Ölüm">
    <div class="row sp"><span class="mut">Son 1 saatte düşenler (kasaba dışı)</span><label class="mut" style="font-size:11px"><input type="checkbox" id="drValuable"> Sadece değerli</label></div>
    <div id="drHour" class="oslist" style="margin-top:4px"></div>
    <div class="mut" style="margin-top:6px;font-size:11px">Çantaya girenler (en yeni üstte; kasabada NPC'den alınanlar da görünür)</div>
    <div id="drList" class="oslist"></div>
    <div class="row sp" style="margin-top:8px"><span class="mut" style="font-size:11px">Ölümler <span id="dtCount"></span></span><button class="btn sm" id="dtMap">Haritada göster</button></div>
    <div id="dtList" class="oslist"></div>
  </div>

  <!-- 2. layout: show/hide and order the windows (kept on this device) -->
  <div class="win" data-title="Düzen">
    <div class="mut" style="font-size:11px;margin-bottom:4px">Pencereleri gizle/göster ve sırala. Seçimin bu cihazda saklanır.</div>
    <div id="lyList" class="lylist"></div>
    <div class="row" style="justify-content:center;margin-top:6px"><button class="btn sm" id="lyReset">Varsayılana dön</button></div>
  </div>

  <!-- 4. session statistics of the selected character -->
  <div class="win" data-title="Oturum (kasılma)">
    <div class="row sp"><span class="mut" id="ssMeta">—</span><button class="btn sm" id="ssReset">Sıfırla</button></div>
    <div class="ssgrid" id="ssGrid"></div>
  </div>

  <div class="win" data-title="Karakter">
    <div class="row sp">
      <div><span id="dot" class="dot"></span><span class="name" id="cname">—</span> <span class="lv">Lv.<span id="clevel">—</span></span></div>
      <button class="btn sm" id="logout">Çıkış</button>
    </div>
    <div class="bar hp"><i id="hpbar" style="width:0"></i><span id="hptxt">HP</span></div>
    <div class="bar mp"><i id="mpbar" style="width:0"></i><span id="mptxt">MP</span></div>
    <div class="mut" id="cpos" style="margin-top:5px"></div>
  </div>

  <!-- character info: stats, exp/sp, gold, buffs -->
  <div class="win" data-title="Karakter Bilgisi" id="infoWin">
    <div class="bar exp"><i id="ciExpBar" style="width:0"></i><span id="ciExpTxt">EXP</span></div>
    <div class="bar spx"><i id="ciSpBar" style="width:0"></i><span id="ciSpTxt">SP EXP</span></div>
    <div class="cstats" id="ciStats"></div>
    <div class="ptytitle" style="margin-top:8px">Buff'lar</div>
    <div class="buffs" id="ciBuffs"><span class="mut">—</span></div>
    <div class="mut" style="font-size:10px;margin-top:3px">Kalan süre, buff SroRemote açıkken geldiyse sayılır; önceden olan buff'larda toplam süre yazar.</div>
  </div>

  <!-- world map: click to walk there; party members shown -->
  <div class="win" data-title="Harita" id="mapWin">
    <div class="mapv" id="mapV">
      <div class="tiles" id="mapTiles"></div><div class="marks" id="mapMarks"></div>
      <div class="zm"><button id="mapIn" title="Yakınlaştır"></button><button id="mapOut" title="Uzaklaştır"></button></div>
      <div class="msg hidden" id="mapMsg"></div>
    </div>
    <div class="mapbar"><span>Konum: <b id="mapPos">—</b></span><span id="mapInfo"></span>
      <button class="btn sm" id="mapFollow">Karaktere ortala</button></div>
    <div class="mut" style="font-size:10px;margin-top:3px">Haritaya tıkla: karakter oraya yürür (yol üstünde duvar/engel varsa oyundaki gibi orada durur). Sürükle: kaydır.</div>
  </div>

  <div class="win" data-title="Çevredeki Oyuncular">
    <!-- the game's target window (tw_type1) for the chosen player -->
    <div class="tgtwrap hidden" id="tgtWrap">
      <div class="tgt" id="tgt"><div class="tgtgem"></div><div class="tgtname" id="tgtName"></div><div class="tgtbar"><i></i><span id="tgtSub"></span></div></div>
      <div class="row" style="justify-content:center;gap:4px;margin-top:4px">
        <button class="btn sm" id="tgPm">Fısıltı</button><button class="btn sm" id="tgParty">Parti daveti</button><button class="btn sm" id="tgEx">Exchange</button><button class="btn sm" id="tgStall">Stall</button>
      </div>
    </div>
    <div class="row sp" style="margin:2px 0 6px"><span class="mut" id="plmeta">Yenile'ye bas (~4 sn tarama)</span>
      <span class="row" style="gap:6px"><label class="mut" style="font-size:11px"><input type="checkbox" id="plStallOnly"> Sadece stall'lar</label><button class="btn sm" id="plLoad">Yenile</button></span></div>
    <div id="plist" class="plist"></div>
    <input type="hidden" id="ptype" value="5">
  </div>

  <!-- party window: the game's quick-party frames (qpt_*) for up to 8 members -->
  <div class="win" data-title="Parti" id="partyWin">
    <div class="reqbar hidden" id="reqBar"><span id="reqText"></span>
      <button class="ptbtn" id="plAccept">Kabul</button><button class="ptbtn" id="plDecline">Reddet</button></div>
    <div class="ptyinfo" id="ptyInfo">Partide değilsin.</div>
    <div class="qlist" id="qList"></div>
    <div class="qacts hidden" id="qActs"><b id="qName"></b>
      <button class="btn sm" id="qPm">Fısıltı</button><button class="btn sm" id="qEx">Exchange</button><button class="btn sm" id="qKick">Partiden at</button></div>
    <div class="ptybar">
      <span class="ptytitle">Davet ayarı</span>
      <label class="ck"><input type="checkbox" id="ptExp" checked> Exp paylaşımlı</label>
      <label class="ck"><input type="checkbox" id="ptItem"> Item paylaşımlı</label>
      <label class="ck"><input type="checkbox" id="ptInv" checked> Üyeler davet edebilir</label>
      <button class="ptbtn" id="plLeave">Ayrıl</button>
    </div>
    <!-- party matching (the game's E window) -->
    <div class="pmatch">
      <div class="pmhead"><span class="ptytitle">Parti ilanı (E)</span><span class="mut" id="pmState">Açık ilan yok</span></div>
      <div class="pmform">
        <input id="pmTitle" maxlength="40" placeholder="İlan yazısı (örn. Hotan farm, exp paylaşımlı)">
        <label>Amaç <select id="pmPurpose"><option value="0">Avlanma</option><option value="1">Görev</option><option value="2">Ticaret</option><option value="3">Hırsız</option></select></label>
        <label>Seviye <input id="pmMin" type="number" min="1" max="140" value="1"> – <input id="pmMax" type="number" min="1" max="140" value="140"></label>
        <label class="ck"><input type="checkbox" id="pmAuto"> Seviyesi uyanı otomatik kabul et</label>
      </div>
      <div class="row" style="gap:4px;justify-content:center;margin-top:6px"><button class="btn sm" id="pmCreate">İlanı aç / güncelle</button><button class="btn sm" id="pmDelete">İlanı kapat</button></div>
      <div id="pmReqs"></div>
      <div class="mut" id="pmLog" style="font-size:10px;margin-top:4px"></div>
    </div>
  </div>

  <div class="win" data-title="Exchange">
    <div class="row sp"><span class="mut">Karşı taraf: <b id="exWho" style="color:#fff">—</b></span><span class="mut" id="exState"></span></div>
    <div class="exside">Karşı tarafın verdikleri · gold: <b id="exTheirGold">0</b></div>
    <div class="exgrid" id="exTheirGrid"></div>
    <div class="exside">Senin koydukların · gold: <b id="exMyGold">0</b></div>
    <div class="exgrid" id="exGrid"></div>
    <div class="exgold"><input id="exGoldIn" type="number" min="0" placeholder="gold miktarı"><button class="btn sm" id="exGold">Gold koy</button></div>
    <div class="row" style="justify-content:center;gap:4px;margin-top:6px">
      <button class="btn sm" id="exItem">Item koy</button><button class="btn sm" id="exLock">Onayla</button><button class="btn sm" id="exOk">Son onay</button><button class="btn sm" id="exCancel">İptal</button>
    </div>
    <div class="mut" style="margin-top:4px;font-size:10px">İki taraf da oyundaki exchange penceresinden okunur. Karşı tarafın gold'u oyun gibi "Onayla"dan sonra görünür.</div>
  </div>

  <div class="win" data-title="Stall">
    <div class="sthead"><span class="sticon" id="stIcon"></span><input id="stTitle" placeholder="Stall adı"></div>
    <input id="stMsg" placeholder="Karşılama mesajı" style="margin-top:4px">
    <div class="stgrid" id="stGrid"></div>
    <div class="row" style="justify-content:center;gap:4px;margin-top:6px">
      <button class="btn sm" id="stOpen">Stall aç</button><button class="btn sm" id="stActive">Aktifleştir</button><button class="btn sm" id="stPause">Durdur</button><button class="btn sm" id="stClose">Kapat</button>
    </div>
    <div class="mut" id="stState" style="margin-top:4px;text-align:center"></div>
  </div>

  <!-- 8. your own stall: open/closed, what SroRemote listed, sales seen, today's total -->
  <div class="win" data-title="Stall'ım (satışlar)">
    <div class="row sp"><span id="osState" class="mut">—</span><span class="mut">Bugün: <b id="osToday" style="color:#ffd65a">0</b> gold</span></div>
    <div class="mut" style="margin-top:6px;font-size:11px">Satışta (SroRemote'tan konanlar)</div>
    <div id="osListed" class="oslist"></div>
    <div class="mut" style="margin-top:6px;font-size:11px">Satışlar <span id="osTotal"></span></div>
    <div id="osSales" class="oslist"></div>
  </div>

  <!-- notifications: PM, death, stall sale, DC (read-only watch in the Companion, every 3 s) -->
  <div class="win" data-title="Bildirimler">
    <div class="row sp"><span class="mut" id="nfMeta">Bildirim yok</span><button class="btn sm" id="nfClear">Temizle</button></div>
    <div class="row" style="gap:8px;flex-wrap:wrap;margin:4px 0;font-size:11px">
      <label><input type="checkbox" data-nf="pm" checked> PM</label>
      <label><input type="checkbox" data-nf="sale" checked> Stall satışı</label>
      <label><input type="checkbox" data-nf="death" checked> Ölüm</label>
      <label><input type="checkbox" data-nf="dc" checked> DC</label>
      <label><input type="checkbox" data-nf="keyword" checked> Kelime</label>
      <label><input type="checkbox" data-nf="bag" checked> Çanta</label>
      <label><input type="checkbox" data-nf="pots" checked> Pot</label>
      <label><input type="checkbox" data-nf="buff" checked> Buff/premium</label>
      <label><input type="checkbox" data-nf="stuck" checked> Bot takıldı</label>
      <label><input type="checkbox" data-nf="drop" checked> Değerli drop</label>
      <label><input type="checkbox" id="nfSound" checked> Ses/titreşim</label>
    </div>
    <div id="nfList" class="nflist"></div>
    <details style="margin-top:6px"><summary class="mut" style="cursor:pointer">Ayarlar: kelime alarmı, çanta, pot</summary>
      <div style="font-size:11px;margin-top:4px">
        <div class="mut">Global'de geçince haber ver (virgülle ayır):</div>
        <input id="fsKeywords" placeholder="ör. reverse, premium, devil">
        <div class="row" style="gap:8px;flex-wrap:wrap;margin:4px 0">
          <span class="mut">Kanallar:</span>
          <label><input type="checkbox" data-kc="global"> Global</label><label><input type="checkbox" data-kc="all"> Genel</label>
          <label><input type="checkbox" data-kc="party"> Parti</label><label><input type="checkbox" data-kc="guild"> Guild</label>
        </div>
        <div class="row" style="gap:6px;flex-wrap:wrap;align-items:center">
          <span class="mut">Çanta %</span><input id="fsBag" type="number" min="0" max="100" style="width:56px">
          <span class="mut">HP pot &lt;</span><input id="fsHp" type="number" min="0" style="width:64px">
          <span class="mut">MP pot &lt;</span><input id="fsMp" type="number" min="0" style="width:64px">
          <button class="btn sm" id="fsSave">Kaydet</button>
        </div>
        <div class="row" style="gap:6px;flex-wrap:wrap;align-items:center;margin-top:4px">
          <span class="mut">Bot takıldı: EXP gelmezse (dk)</span><input id="fsStuck" type="number" min="0" max="240" style="width:56px">
        </div>
        <div class="mut" style="margin-top:4px">Değerli drop (isimde geçen, virgülle; SoX her zaman):</div>
        <input id="fsDrop" placeholder="ör. Elixir, Seal">
        <div class="mut" style="margin-top:2px">0 = kapalı. Uyarı bir kez gelir, değer düzelince tekrar kurulur. Bot alarmı kasabada çalışmaz.</div>
      </div>
    </details>
  </div>

  <!-- paired devices and the pairing PIN -->
  <div class="win" data-title="Cihazlar ve Güvenlik">
    <div id="dvList" class="oslist"></div>
    <div class="mut" style="margin-top:8px;font-size:11px" id="pinState">Bağlantı şifresi: —</div>
    <div class="row" style="gap:4px;flex-wrap:wrap;margin-top:4px">
      <input id="pinCur" type="password" maxlength="32" placeholder="Mevcut şifre" style="width:30%" autocomplete="current-password">
      <input id="pinNew" type="password" maxlength="32" placeholder="Yeni şifre (boş = kaldır)" style="width:40%" autocomplete="new-password">
      <button class="btn sm" id="pinSave">Kaydet</button>
    </div>
    <div class="mut" style="margin-top:2px;font-size:10px">Telefon bağlanırken 9 haneli kod + bu şifre istenir, sonra PC'de "Cihaza güven" onayı gerekir. Şifre yoksa telefon bağlanamaz. 4-32 karakter.</div>
    <div class="contact">İletişim: <b>Discord: Calbezo</b></div>
  </div>

  <!-- 1. price book from the stalls you open in the game -->
  <div class="win" data-title="Pazar (fiyat defteri)">
    <div class="row" style="gap:4px"><input id="mkQ" placeholder="Item ara (ör. reverse)"><button class="btn sm" id="mkClear">Temizle</button></div>
    <div class="mut" id="mkMeta" style="margin:4px 0;font-size:11px">Oyunda açtığın her stall buraya kaydedilir.</div>
    <div id="mkList" class="mklist"></div>
  </div>

  <!-- another player's stall, read from the game's own stall window while it is open (20MB client) -->
  <div class="win" data-title="Stall (alışveriş)">
    <!-- every stall the game knows around you (nearest first), name + stall title -->
    <div class="row sp"><span class="mut" id="sxMeta">Çevredeki stall'lar</span><button class="btn sm" id="sxLoad">Yenile</button></div>
    <div id="sxList" class="sxlist"></div>
    <div class="row sp" style="margin-top:8px"><span class="mut">Satıcı: <b id="svWho" style="color:#fff">—</b></span><span class="mut" id="svState">Açık stall yok</span></div>
    <div id="svList" class="svlist"></div>
    <div class="row" style="justify-content:center;gap:4px;margin-top:6px"><button class="btn sm" id="svLeave">Stall'dan çık</button></div>
    <div class="mut" style="margin-top:4px;font-size:10px">Stall'ı oyunda elle aç; açık olan stall'ın ürünleri burada otomatik listelenir. ("Aç" düğmesi şimdilik kapalı: oyundan düşürüyordu.) Satın almadan önce fiyat sorulur.</div>
  </div>

  <!-- alchemy is not a framed window: this block lets the tabs and the layout move/hide it like one -->
  <div class="lyblock" data-title="Alchemy (+)">
  <div class="atabs"><button class="atab on" data-mode="elixir">Elixir (+)</button><button class="atab" data-mode="stone">Taş</button></div>
  <div class="alcm-wrap" id="alcmWrap">
    <div class="alcm" id="alcm">
      <div class="alcm-body" id="alcmBody"></div>
      <div class="aslot empty" id="aItem" style="left:57px;top:52px"></div>
      <div class="aslot empty" data-m="0" style="left:162px;top:54px"></div>
      <div class="aslot empty" data-m="1" style="left:210px;top:54px"></div>
      <div class="aslot empty" data-m="2" style="left:258px;top:54px"></div>
      <div class="aslot empty" data-m="3" style="left:306px;top:54px"></div>
      <div class="fx" id="fx"></div>
      <div class="alres hidden" id="alRes"></div>
      <button class="abtn" id="alGo" disabled>Başlat</button>
      <div class="parch" id="parch"></div>
    </div>
  </div>
  </div>

  <div class="win" data-title="Envanter">
    <div class="row sp" style="margin:-4px 0 6px">
      <span class="mut" id="invmeta"></span>
      <button class="btn sm" id="loadInv">Yenile</button>
    </div>
    <div class="invtop"><span id="ptabs"></span><span class="invcount" id="pcount"></span></div>
    <div class="invbody">
      <div class="bagpane"><div class="grid4" id="grid"><span class="mut">Yükleniyor…</span></div></div>
      <div class="eqpane"><div class="grid2" id="eqgrid"></div></div>
    </div>
    <div class="goldbar"><span class="coin"></span><b id="gold">—</b><span class="mut">Gold</span></div>
  </div>

  <div class="win" data-title="Sohbet">
    <div class="ctabs" id="ctabs">
      <label><input type="checkbox" data-ch="all" checked>Genel</label>
      <label><input type="checkbox" data-ch="pm" checked>Fısıltı<span id="pmUnread"></span></label>
      <label><input type="checkbox" data-ch="party" checked>Parti</label>
      <label><input type="checkbox" data-ch="guild" checked>Guild</label>
      <label><input type="checkbox" data-ch="union" checked>Union</label>
      <label><input type="checkbox" data-ch="system" checked>Sistem</label>
    </div>
    <div class="pmhead hidden" id="pmHead"><span>Fısıltı ·</span><span id="pmTitle"></span></div>
    <div class="chat" id="chat"></div>
    <div class="pmlist hidden" id="pmList"></div>
    <div class="row" style="margin-top:6px">
      <button class="btn sm hidden" id="pmBack" title="Tüm sohbete dön">←</button>
      <button class="btn sm hidden" id="pmWho" title="Diğer fısıltılar"></button>
      <select id="chSel"><option value="all">Genel</option><option value="pm">Fısıltı</option><option value="party">Parti</option><option value="guild">Guild</option><option value="union">Union</option></select>
      <input id="pmto" placeholder="Kime" class="hidden" style="width:30%">
      <input id="msg" placeholder="Mesaj…">
      <button class="btn" id="sayBtn">Gönder</button>
    </div>
  </div>
</div>

<div class="foot">SroRemote · İletişim: <b>Discord: Calbezo</b></div>
<div id="tipWrap" class="hidden"><div class="tt" id="tt"></div></div>
<div id="pickWrap" class="hidden"><div class="pk">
  <div class="row sp"><b id="pkTitle" style="color:var(--gold)"></b><span class="mut">yeşil = uygun</span></div>
  <div class="cur-line" id="pkCur"></div>
  <div class="grid" id="pkGrid"></div>
  <div class="row" style="justify-content:flex-end;margin-top:8px;gap:6px"><button class="btn sm" id="pkClear">Boşalt</button><button class="btn sm" id="pkClose">Kapat</button></div>
</div></div>
<div id="toast"></div>
<!-- PC only: a device asks to connect; nothing connects until "trust this device" -->
<div id="trustDlg" class="hidden"><div class="trustbox">
  <div class="name" style="color:var(--gold)">Yeni cihaz bağlanmak istiyor</div>
  <div id="trustInfo" style="margin:8px 0"></div>
  <div class="mut" style="font-size:11px">Bu sen değilsen "Reddet"e bas. Güvenilen cihaz Ayarlar → Cihazlar ve Güvenlik'ten kaldırılabilir.</div>
  <div class="row" style="justify-content:center;gap:8px;margin-top:10px"><button class="btn" id="trustYes">Cihaza güven</button><button class="btn" id="trustNo">Reddet</button></div>
</div></div>

<script>
const $=s=>document.querySelector(s), $$=s=>[...document.querySelectorAll(s)], api=location.origin;
const isLocal=['127.0.0.1','localhost','[::1]'].includes(location.hostname);
let token=localStorage.getItem('sro_token')||'', pid=+localStorage.getItem('sro_pid')||0;
/* ---------- on the SroRemote server: which PC, and this phone's own signing key ----------
   SRV: the page came from the server (not from the PC). Then `token` holds only this phone's device id; every
   request is signed with a key made on this phone (private half not extractable, kept in IndexedDB) and the PC
   checks the signature with the public key it stored when it trusted this phone. The server only carries them. */
const SRV=!!window.SRO_SERVER;
let bridge=localStorage.getItem('sro_bridge')||'';
function setBridge(b){bridge=b||'';
  if(b){localStorage.setItem('sro_bridge',b);document.cookie='sro_b='+b+';path=/;SameSite=Strict;max-age=31536000'+(location.protocol==='https:'?';Secure':'');}
  else localStorage.removeItem('sro_bridge');}
if(SRV&&bridge)setBridge(bridge);
function idb(){return new Promise((ok,no)=>{const r=indexedDB.open('sroremote',1);r.onupgradeneeded=()=>r.result.createObjectStore('k');r.onsuccess=()=>ok(r.result);r.onerror=()=>no(r.error);});}
async function idbGet(k){const db=await idb();return new Promise(ok=>{const q=db.transaction('k').objectStore('k').get(k);q.onsuccess=()=>ok(q.result);q.onerror=()=>ok(null);});}
async function idbPut(k,v){const db=await idb();return new Promise((ok,no)=>{const t=db.transaction('k','readwrite');t.objectStore('k').put(v,k);t.oncomplete=ok;t.onerror=()=>no(t.error);});}
let devKeyP=null;
function devKey(fresh){if(!devKeyP||fresh)devKeyP=(async()=>{let k=fresh?null:await idbGet('dev');
  if(!k){k=await crypto.subtle.generateKey({name:'ECDSA',namedCurve:'P-256'},false,['sign','verify']);await idbPut('dev',k);}return k;})();return devKeyP;}
const b64=buf=>btoa(String.fromCharCode(...new Uint8Array(buf)));
const hexb=buf=>[...new Uint8Array(buf)].map(x=>x.toString(16).padStart(2,'0')).join('');
// fetch to the PC: directly (page from the PC) or through the server, signed (page from the server)
async function sfetch(p,o={}){
  if(!SRV)return fetch(api+p,o);
  o.headers=Object.assign({},o.headers||{});delete o.headers.Authorization;
  if(bridge)o.headers['X-Sro-Bridge']=bridge;
  if(token){const u=new URL(api+p),ts=Date.now(),nonce=hexb(crypto.getRandomValues(new Uint8Array(12))),m=(o.method||'GET').toUpperCase();
    const txt=m+'\n'+u.pathname+u.search+'\n'+ts+'\n'+nonce+'\n'+hexb(await crypto.subtle.digest('SHA-256',new TextEncoder().encode(o.body||'')));
    const k=await devKey();const sig=await crypto.subtle.sign({name:'ECDSA',hash:'SHA-256'},k.privateKey,new TextEncoder().encode(txt));
    Object.assign(o.headers,{'X-Sro-Dev':token,'X-Sro-Ts':String(ts),'X-Sro-Nonce':nonce,'X-Sro-Sig':b64(sig)});}
  return fetch(api+p,o);}
// mats: fixed positions. elixir mode: 0 elixir, 1 lucky powder, 2-3 extra; stone mode: 0 stone.
let inv=[], bag={first:0,last:-1}, sel=null, mats=[null,null,null,null], busy=false, chatLines=[], mode='elixir';
const matList=()=>mats.filter(Boolean);
const A=p=>api+'/asset?p='+encodeURIComponent(String(p).replace(/\\/g,'/'))+(pid?'&pid='+pid:'');
const esc=s=>String(s??'').replace(/[&<>"]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;'}[c]));
const fmt=n=>Number(n||0).toLocaleString('tr-TR');
const sleep=ms=>new Promise(r=>setTimeout(r,ms));
const Q=()=>pid?('pid='+pid):'';

/* ---------- language: Turkish (as written) or English (translated on the page) ----------
   The UI is written in Turkish. In English mode every text node, placeholder and title is translated as it appears
   (also text added later: lists, toasts, dialogs). Player content (chat, names, stall titles) is never touched.
   Server notifications are translated by trEvent where they are drawn. Switching reloads the page. */
let LANG=(()=>{try{return localStorage.getItem('sro_lang')||'tr';}catch(e){return 'tr';}})();
const EN={
 // windows and tabs
 'Karakterler':'Characters','Tüm Karakterler (özet)':'All Characters (summary)','Karakter':'Character','Karakter Bilgisi':'Character Info',
 'Bildirimler':'Notifications','Harita':'Map','Oturum (kasılma)':'Session (grinding)','Grafikler':'Charts','Drop & Ölüm':'Drops & Deaths',
 'Düzen':'Layout','Cihazlar ve Güvenlik':'Devices & Security','Pazar (fiyat defteri)':'Market (price book)','Stall (alışveriş)':'Stall (shopping)',
 "Stall'ım (satışlar)":'My Stall (sales)','Çevredeki Oyuncular':'Nearby Players','Parti':'Party','Envanter':'Inventory','Sohbet':'Chat',
 'Oyun Clienti':'Game Client','SroRemote · Eşleştir':'SroRemote · Pair','Genel':'General','Kasılma':'Grinding','Sosyal':'Social',
 'Ticaret':'Trade','Ayarlar':'Settings','Hepsi':'All','hepsi':'all',
 // pairing and security
 "PC'deki SroRemote penceresinde (Telefon Bağlantısı) görünen 9 haneli kodu ve şifreyi gir. Sonra PC'de \"Cihaza güven\"e basılınca bağlanırsın.":'Enter the 9-digit code shown in the SroRemote window on the PC (Phone Connection) and the password. You are connected once "Trust this device" is pressed on the PC.',
 "PC'de onay bekleniyor… (SroRemote'ta \"Cihaza güven\")":'Waiting for the PC… (press "Trust this device" in SroRemote)','İletişim:':'Contact:','SroRemote · İletişim:':'SroRemote · Contact:',
 'Lisans süresi doldu. İletişim: Discord: Calbezo':'License expired. Contact: Discord: Calbezo',"Önce PC'de şifre belirle (SroRemote → Telefon Bağlantısı).":'Set a password on the PC first (SroRemote → Phone Connection).',
 'Şifre':'Password','Eşleştir':'Pair',"Bu PC'de eşleştir":'Pair on this PC',"PC'de onay bekleniyor… (Companion'da \"Cihaza güven\")":'Waiting for the PC… (press "Trust this device" in the Companion)',
 '9 haneli kodu gir':'Enter the 9-digit code','Şifreyi gir':'Enter the password','Eşleşti':'Paired','Kod geçersiz':'Invalid code','Kod alınamadı':'Could not get a code',
 'PC bu cihazı reddetti':'The PC rejected this device','Onay süresi doldu, yeni kodla tekrar dene':'Approval timed out, try again with a new code',
 'Yeni cihaz bağlanmak istiyor':'A new device wants to connect','Cihaza güven':'Trust this device','Reddet':'Reject','Cihaza güvenildi':'Device trusted','Cihaz reddedildi':'Device rejected',
 'Bu sen değilsen "Reddet"e bas. Güvenilen cihaz Ayarlar → Cihazlar ve Güvenlik\'ten kaldırılabilir.':'If this is not you, press "Reject". A trusted device can be removed in Settings → Devices & Security.',
 'Bağlantı şifresi: —':'Connection password: —','Mevcut şifre':'Current password','Yeni şifre (boş = kaldır)':'New password (empty = remove)','Kaydet':'Save',
 'Telefon bağlanırken 9 haneli kod + bu şifre istenir, sonra PC\'de "Cihaza güven" onayı gerekir. Şifre yoksa telefon bağlanamaz. 4-32 karakter.':'A phone needs the 9-digit code + this password, then "Trust this device" on the PC. Without a password no phone can connect. 4-32 characters.',
 'Şifre kaydedildi':'Password saved','Şifre kaldırıldı':'Password removed','Cihaz kaldırıldı':'Device removed','Kaldırılamadı':'Could not remove','kaydedilemedi':'could not save',
 'Bu cihazın eşleşmesi kaldırılsın mı?':'Remove this device?','Bu cihazın eşleşmesi kaldırılsın mı? Tekrar kod girmen gerekecek.':'Remove this device? You will need a new code.',
 'Çıkış':'Log out','Kaldır':'Remove','Ana yap':'Make main',
 // server messages
 'Kod yanlış ya da süresi dolmuş':'Wrong or expired code','Şifre yanlış':'Wrong password','mevcut şifre yanlış':'current password is wrong',
 'Çok fazla hatalı deneme. 10 dakika sonra tekrar dene.':'Too many failed attempts. Try again in 10 minutes.',
 "Önce PC'de şifre belirle (Ayarlar → Cihazlar ve Güvenlik).":'Set a password on the PC first (Settings → Devices & Security).',
 'Şifre 4-32 karakter olmalı':'Password must be 4-32 characters','çanta okunamadı':'bag not readable','çanta slotu değil':'not a bag slot',
 'çantada boş yer yok':'no free bag slot','önce klasör seç':'choose a folder first','açık parti ilanı yok':'no open party entry',
 "bu item bu client'ta henüz desteklenmiyor":'this item is not supported on this client yet','bu item giyilemez':'this item cannot be worn',
 "bu reverse hedefi bu client'ta henüz desteklenmiyor":'this reverse target is not supported on this client yet','bu slotta item yok':'no item in this slot',
 'bu slottaki taş bitmiş':'no stones left in this slot','fiyat değişmiş, listeyi yenile':'price changed, refresh the list','geçersiz ekipman slotu':'invalid equipment slot',
 'harita dışı':'outside the map','ilan numarası bulunamadı':'entry number not found','mesaj 1-100 karakter olmalı':'message must be 1-100 characters',
 "oyun bu item'ı stall'a kabul etmiyor":'the game does not accept this item on a stall','satıcı çevrede görünmüyor':'seller not in range',
 'stall açık değil ya da bu slot boş':'no stall open or this slot is empty','seçilen item bir taş değil':'the chosen item is not a stone',
 'taş sadece ekipmana basılır':'stones go on equipment only','zindanda haritadan yürünemez':'cannot walk from the map in a dungeon',
 "Stall'ı oyunda elle aç; açılınca ürünler burada listelenir (otomatik açma DC yaptığı için kapalı)":'Open the stall in the game; its items are listed here (auto-open is off because it caused DCs)',
 'pid desteklenen/izinli açık client değil':'pid is not a supported/allowed client','Bu klasörde desteklenen oyun clienti (exe) bulunamadı.':'No supported game client (exe) in this folder.',
 // general UI
 'Yükleniyor…':'Loading…','Aranıyor…':'Searching…','taranıyor…':'scanning…','okunamadı':'not readable','Yenile':'Refresh','Kapat':'Close','Aç':'Open','İptal':'Cancel',
 'Vazgeç':'Cancel','Boş':'Empty','Boşalt':'Clear','Temizle':'Clear','Sıfırla':'Reset','Gönder':'Send','var':'yes','yok':'none','boş':'empty',
 'Açık oyun yok.':'No game open.','(giriş yapılmamış)':'(not logged in)','(oyunda değil)':'(not in game)','oyunda değil':'not in game','oturum başlıyor…':'session starting…',
 'Oturum başlıyor…':'Session starting…','Oturum sıfırlandı':'Session reset','EXP / saat':'EXP / hour','Kazanılan EXP':'EXP gained','Gold / saat':'Gold / hour',
 'Gold değişimi':'Gold change','Sonraki level':'Next level','Level ilerleme':'Level progress','Kazanılan SP':'SP gained','Kazanılan level':'Levels gained',
 'Bildirim yok':'No notifications','PM':'PM','Stall satışı':'Stall sale','Ölüm':'Death','DC':'DC','Kelime':'Keyword','Çanta':'Bag','Pot':'Potion',
 'Buff/premium':'Buff/premium','Bot takıldı':'Bot stuck','Değerli drop':'Valuable drop','Ses/titreşim':'Sound/vibration',
 'Ayarlar: kelime alarmı, çanta, pot':'Settings: keyword alarm, bag, potions','Global\'de geçince haber ver (virgülle ayır):':'Notify when it appears in global (comma separated):',
 'ör. reverse, premium, devil':'e.g. reverse, premium, devil','Kanallar:':'Channels:','Global':'Global','Guild':'Guild','Çanta %':'Bag %','HP pot <':'HP pots <','MP pot <':'MP pots <',
 'Bot takıldı: EXP gelmezse (dk)':'Bot stuck: no EXP for (min)','Değerli drop (isimde geçen, virgülle; SoX her zaman):':'Valuable drop (name contains, comma separated; SoX always):',
 'ör. Elixir, Seal':'e.g. Elixir, Seal','0 = kapalı. Uyarı bir kez gelir, değer düzelince tekrar kurulur. Bot alarmı kasabada çalışmaz.':'0 = off. An alert comes once and re-arms when the value recovers. The bot alarm does not run in town.',
 'Ayarlar kaydedildi':'Settings saved','Pencereleri gizle/göster ve sırala. Seçimin bu cihazda saklanır.':'Show/hide and order the windows. Kept on this device.',
 'Varsayılana dön':'Back to default','Düzen sıfırlandı':'Layout reset','Sadece değerli':'Valuable only','Son 1 saatte düşenler (kasaba dışı)':'Dropped in the last hour (outside town)',
 "Çantaya girenler (en yeni üstte; kasabada NPC'den alınanlar da görünür)":'Came into the bag (newest first; NPC buys in town show too)','Ölümler':'Deaths',
 'Haritada göster':'Show on map','Henüz kayıt yok':'No records yet','Ölüm yok':'No deaths','kasaba':'town','1 sa':'1 h','3 sa':'3 h','6 sa':'6 h',
 "Veri toplanıyor (30 sn'de bir nokta)…":'Collecting data (one point every 30 s)…','Kazanılan EXP ':'EXP gained','HP pot':'HP potions','MP pot':'MP potions',
 'Oyunda açtığın her stall buraya kaydedilir.':'Every stall you open in the game is recorded here.','Item ara (ör. reverse)':'Search item (e.g. reverse)',
 'Henüz kayıt yok: oyunda bir stall aç, ürünleri buraya kaydedilir.':'No records yet: open a stall in the game, its items are recorded here.',
 'Fiyat defteri silinsin mi?':'Delete the price book?','Satıcı:':'Seller:','Açık stall yok':'No stall open','Stall boş':'Stall empty',"Stall'dan çık":'Leave stall',
 "Çevredeki stall'lar":'Nearby stalls','Çevrede açık stall yok':'No open stalls nearby',
 "Stall'ı oyunda elle aç; açık olan stall'ın ürünleri burada otomatik listelenir. (\"Aç\" düğmesi şimdilik kapalı: oyundan düşürüyordu.) Satın almadan önce fiyat sorulur.":'Open the stall in the game; the items of the open stall are listed here. (The "Open" button is off for now: it caused DCs.) The price is asked before buying.',
 'Satın al':'Buy','Stall aç':'Open stall','Aktifleştir':'Activate','Durdur':'Pause','Stall adı':'Stall name','Karşılama mesajı':'Welcome message',
 'Stall açıldı':'Stall opened','Stall aktif':'Stall active','Stall durduruldu':'Stall paused','Stall kapatıldı':'Stall closed','Stall kapalı':'Stall closed',
 'Stall açık (henüz pasif) — item koy, sonra Aktifleştir':'Stall open (not active yet) — add items, then Activate','Stall aktif — satışta':'Stall active — selling',
 'Satışta (SroRemote\'tan konanlar)':'On sale (put on by SroRemote)','Satışlar':'Sales','Henüz satış yok':'No sales yet','Bugün:':'Today:',
 'Fiyat gir':'Enter a price','Fiyat (gold)':'Price (gold)','Piyasa: bakılıyor…':'Market: checking…','Piyasa: fiyat defterinde kayıt yok':'Market: no record in the price book',
 'Piyasa: okunamadı':'Market: not readable','Piyasa en düşük:':'Lowest on market:','Dokun: adet başı fiyatla doldur':'Tap: fill with the unit price',
 "Stall'a koy":"Put on stall",'Kaç tanesi satılsın?':'How many to sell?','Adet':'Count','Kaç tane verilsin?':'How many to give?','Kaç tanesini ayıralım?':'How many to split off?',
 'Yarısı':'Half','Fısıltı':'Whisper','Parti daveti':'Party invite','Yakında oyuncu yok.':'No players nearby.','Yakında açık stall yok.':'No open stalls nearby.',
 "Sadece stall'lar":'Stalls only',"Yenile'ye bas (~4 sn tarama)":'Press Refresh (~4 s scan)','Partide değilsin.':'You are not in a party.',
 'Tüm sohbete dön':'Back to all chat','Diğer fısıltılar':'Other whispers','Kime':'To','Mesaj…':'Message…','Henüz mesaj yok.':'No messages yet.',
 'Genel ':'General','Union':'Union','Exp paylaşımlı':'Shared EXP','Item paylaşımlı':'Shared items','Üyeler davet edebilir':'Members may invite','Ayrıl':'Leave',
 'Parti ilanı (E)':'Party matching (E)','İlanı aç / güncelle':'Open / update entry','İlanı kapat':'Close entry','Açık ilan yok':'No open entry',
 'Otomatik kabul açık':'Auto-accept on','Otomatik kabul kapalı':'Auto-accept off','Seviyesi uyanı otomatik kabul et':'Auto-accept players of a fitting level',
 'Parti ilanı açıldı':'Party entry opened','Parti ilanı kapatıldı':'Party entry closed','Partiden ayrıldın':'You left the party',
 'İlan yazısı (örn. Hotan farm, exp paylaşımlı)':'Entry text (e.g. Hotan farm, shared EXP)','Amaç':'Purpose','Tür':'Type','Davet ayarı':'Invite setting',
 'Avlanma':'Hunting','Görev':'Quest','Hırsız':'Thief','İstek kabul edildi':'Request accepted','İstek reddedildi':'Request rejected',
 'Exchange onaylandı':'Exchange confirmed','Exchange penceresi kapalı':'Exchange window closed','Onayla':'Confirm','Son onay':'Final confirm',
 'İki taraf da oyundaki exchange penceresinden okunur. Karşı tarafın gold\'u oyun gibi "Onayla"dan sonra görünür.':'Both sides are read from the game\'s exchange window. The other side\'s gold shows after "Confirm", like in the game.',
 'Karşı taraf:':'Other side:','Senin koydukların · gold:':'Yours · gold:','Karşı tarafın verdikleri · gold:':'Theirs · gold:',
 'Seviye':'Level','STR':'STR','INT':'INT','Stat puanı':'Stat points','Gold':'Gold','Fiziksel saldırı':'Physical attack','Büyü saldırısı':'Magic attack',
 'Fiziksel savunma':'Physical defense','Büyü savunması':'Magic defense','İsabet':'Hit rate','Kaçınma (parry)':'Parry','Max HP':'Max HP','Max MP':'Max MP',
 "Buff'lar":'Buffs','Buff yok':'No buffs','item etkisi':'item effect',
 "Kalan süre, buff SroRemote açıkken geldiyse sayılır; önceden olan buff'larda toplam süre yazar.":'Time left counts from when the buff appeared while SroRemote was running; older buffs show their total duration.',
 'Karaktere ortala':'Center on character','Yakınlaştır':'Zoom in','Uzaklaştır':'Zoom out','Konum:':'Position:',
 'Haritaya tıkla: karakter oraya yürür (yol üstünde duvar/engel varsa oyundaki gibi orada durur). Sürükle: kaydır.':'Tap the map: the character walks there (it stops at walls like in the game). Drag: pan.',
 'Zindandasın: bu bölgenin dünya haritası yok, haritadan yürüme kapalı.':'You are in a dungeon: no world map here, walking from the map is off.',
 'Sayfa 1':'Page 1','Sayfa 2':'Page 2','Sayfa 3':'Page 3','Elixir (+)':'Elixir (+)','Taş':'Stone','Başlat':'Start','Hangi taş?':'Which stone?',
 "Envanterde bir eşyaya dokun → Alchemy'ye koy. Uygun elixir ve aynı dereceli lucky powder otomatik konur; değiştirmek için slotlara dokun.":'Tap an item in the inventory → Put in alchemy. A fitting elixir and lucky powder of the same degree are added; tap the slots to change them.',
 "Taş modu: envanterde bir eşyaya dokun → Alchemy'ye koy. Aynı dereceli taş otomatik konur.":'Stone mode: tap an item in the inventory → Put in alchemy. A stone of the same degree is added.',
 'Elixir seç':'Choose elixir','Lucky powder seç':'Choose lucky powder','Ek malzeme seç':'Choose extra material','Taş seç':'Choose stone','Eşya seç':'Choose item',
 'Değiştir':'Change','Çıkar':'Remove','Böl':'Split','Taş olarak koy':'Put as stone','yeşil = uygun':'green = fits','Boş slot':'Empty slot','Çift el':'Two-handed',
 'Dayanıklılık':'Durability','Blok oranı':'Block ratio','Saldırı mesafesi':'Attack range','Satış fiyatı':'Sell price','Kadın':'Female','Erkek':'Male','zırh':'armor',
 'Çantada boş slot yok':'No free bag slot','Geçersiz adet':'Invalid count','Bölme oyunda görünmedi':'The split did not show in the game','Item okunamadı':'Item not readable',
 'Tüm oyunculara gidecek mesaj':'Message to all players','Global mesaj gönderildi':'Global message sent','Haritadan yer seç':'Choose a place on the map',
 'Son return noktası':'Last return point','Son ölünen yer':'Last death point','Son return kullanılan yer':'Last return point',
 '1. Oyun klasörleri':'1. Game folders','2. Client exe':'2. Client exe','3. Karakter':'3. Character','Klasör Ekle':'Add Folder','Windows penceresi':'Windows dialog',
 'Bu klasörü kullan':'Use this folder','Git':'Go','Sürücü seç':'Choose drive','⬆ üst klasör':'⬆ parent folder','oyun clienti ✓':'game client ✓','oyun clienti değil':'not a game client',
 'görseller buradan':'images from here','Klasör kaydedildi':'Folder saved','Klasör kaldırıldı':'Folder removed','Ana klasör değişti':'Main folder changed',
 'Oyunun kurulu olduğu klasörü göster. SroRemote sadece burada eklediğin klasörlerden açılan clientlerle çalışır (exe adı ve sunucu adresi fark etmez).':'Show the folder the game is installed in. SroRemote only works with clients started from folders added here (exe name and server address do not matter).',
 "Adı ne olursa olsun (sro_client.exe, dogan_client.exe…) SroRemote exe'nin içinden bu sunucunun clienti olup olmadığını anlar.":'Whatever its name (sro_client.exe, dogan_client.exe…), SroRemote tells from the exe itself whether it is this server\'s client.',
 'Açık clientler aşağıdaki "Karakterler" penceresinde nick\'leriyle listelenir; kontrol etmek istediğini oradan seç.':'Open clients are listed by nick in the "Characters" window below; choose the one to control there.',
 'Envanterde bir eşyaya dokun →':'Tap an item in the inventory →',"Alchemy'ye koy":'Put in alchemy',
 '. Uygun elixir ve aynı dereceli lucky powder otomatik konur; değiştirmek için slotlara dokun.':'. A fitting elixir and lucky powder of the same degree are added; tap the slots to change them.',
 'Taş modu: envanterde bir eşyaya dokun →':'Stone mode: tap an item in the inventory →','. Aynı dereceli taş otomatik konur.':'. A stone of the same degree is added.',
 "Stall'ı aç":'Open stall','gold miktarı':'gold amount',"Partide değilsin. Çevredeki Oyuncular'dan davet et ya da aşağıdan ilan aç.":'You are not in a party. Invite from Nearby Players or open an entry below.',
 "Klasör yolunu yapıştır, örn. C:\\Oyunlar\\vSRO Client":'Paste the folder path, e.g. C:\\Games\\vSRO Client',"Windows'un kendi klasör penceresi (arkada açılabilir)":"Windows' own folder dialog (may open behind)",
};
// pieces of text built with numbers/names (applied when there is no exact match), most specific first
const EN_RX=[
 [/^Boş slot (\d+)$/g,'Empty slot $1'],[/^Bölge (\d+) · /g,'Region $1 · '],[/^Görseller: /g,'Images: '],[/ okundu · /g,' read · '],[/ · (\d[\d.]*) item$/g,' · $1 items'],
 [/(\d+) oyuncu yakında/g,'$1 players nearby'],[/(\d+) açık stall/g,'$1 open stalls'],[/(\d+) bildirim/g,'$1 notifications'],
 [/(\d+) ürün/g,'$1 items'],[/(\d+) nokta/g,'$1 points'],[/(\d+) eşya · (\d+) slot/g,'$1 items · $2 slots'],[/ item · /g,' items · '],
 [/ kayıt \(oyunda açtığın stall'lar\)/g," records (stalls you opened in the game)"],[/ teklif\)/g,' offers)'],[/1 adet ≈/g,'1 pc ≈'],
 [/(\d+) adet/g,'$1 pcs'],[/ kişisine exchange isteği gitti/g,': exchange request sent'],[/ kişisine fısıltı…/g,': whisper…'],
 [/ stall'ı açılıyor/g,"'s stall opening"],[/ partiye davet edildi/g,' invited to the party'],[/ satın alındı/g,' bought'],[/ stall'a kondu/g,' put on the stall'],
 [/ satın alınsın mı\?/g,' — buy it?'],[/ gold\. Satın alınsın mı\?/g,' gold. Buy it?'],[/ kapatılsın mı\?/g,' — turn it off?'],[/ kapatıldı/g,' turned off'],
 [/ partiden atılsın mı\?/g,' — kick from the party?'],[/ partiden atıldı/g,' kicked from the party'],[/ partine katılmak istiyor/g,' wants to join your party'],
 [/ sana exchange isteği gönderdi/g,' sent you an exchange request'],[/ \(uzun süreli bir buff, geri gelmez\)/g,' (a long buff, it will not come back)'],
 [/Bağlantı şifresi: var/g,'Connection password: set'],[/Bağlantı şifresi: yok \(telefon bağlanamaz\)/g,'Connection password: none (no phone can connect)'],
 [/Açık: /g,'Open: '],[/Bugün: /g,'Today: '],[/ \(toplam /g,' (total '],[/ · bu cihaz/g,' · this device'],
 [/EXP\/sa/g,'EXP/h'],[/Gold\/sa/g,'Gold/h'],[/Çanta (\d+)\/(\d+)/g,'Bag $1/$2'],[/HP pot (\d)/g,'HP pots $1'],[/MP pot (\d)/g,'MP pots $1'],
 [/(\d+) gün (\d+) sa/g,'$1 d $2 h'],[/(\d+) sa (\d+) dk/g,'$1 h $2 min'],[/(\d+) dk\b/g,'$1 min'],[/(\d+) sn\b/g,'$1 s'],[/Level —/g,'Level —'],
 [/kalan /g,'left '],[/süre /g,'duration '],[/ önceki kare/g,' old frame'],[/ dk · Lv /g,' min · Lv '],[/ · Lv (\d+)/g,' · Lv $1'],
 [/EXP yok (\d+)/g,'no EXP $1'],[/ → şimdi/g,' → now'],[/^okunamadı$/g,'not readable'],[/zindan/g,'dungeon'],[/bölge /g,'region '],
 [/Partide (\d+) kişi/g,'$1 in the party'],[/Yürüyor: /g,'Walking: '],[/ yakında değil, exchange için yanına git/g,' is not near, walk to them for exchange'],
 [/ ile henüz mesaj yok\./g,': no messages yet.'],[/Fısıltı · /g,'Whisper · '],[/ istek gönderildi/g,' request sent'],[/ kullanıldı/g,' used'],[/ kullanılamadı/g,' could not be used'],
];
function trS(s){
  if(LANG!=='en'||!s)return s;
  const k=s.trim();if(!k)return s;
  if(Object.prototype.hasOwnProperty.call(EN,k))return s.replace(k,EN[k]);
  let o=s;for(const [rx,rep] of EN_RX)o=o.replace(rx,rep);return o;
}
// server notifications (Notifier / FeatureHub), translated where they are drawn
const EN_EV=[
 [/^Karakter öldü$/,'Character died'],[/^Oyundan düştü \(DC\) ya da karakter ekranına döndü$/,'Disconnected (DC) or back at character select'],[/^Oyun kapandı$/,'Game closed'],
 [/^Stall'dan satıldı: (.*) \(\+(.*) gold\)$/,'Sold from stall: $1 (+$2 gold)'],[/^Çanta doluyor: (.*) \(%(\d+)\)$/,'Bag almost full: $1 ($2%)'],
 [/^HP pot azaldı: (\d+) kaldı$/,'HP potions low: $1 left'],[/^MP pot azaldı: (\d+) kaldı$/,'MP potions low: $1 left'],
 [/^(.*): bitmesine (\d+) dk kaldı$/,'$1: $2 min left'],[/^(\d+) dk'dır EXP gelmiyor \((.*)\) — bot takılmış olabilir$/,'No EXP for $1 min ($2) — the bot may be stuck'],
 [/^Değerli drop: (.*)$/,'Valuable drop: $1'],[/^(.*) bitti$/,'$1 ended'],
];
const trEvent=s=>{if(LANG!=='en'||!s)return s;for(const [rx,rep] of EN_EV)if(rx.test(s))return s.replace(rx,rep);return s;};
// never translate player content
const NOTR='.chat, #nfList, #tbEvent, .sxt, .plrow .nm, .plrow .st, .ovrow .e, .svtxt b, .tgtname, .contact b, .foot b, [data-notr], script, style, textarea';
let trBusy=false;
function trTree(root){
  if(LANG!=='en'||!root)return;
  trBusy=true;
  try{
    if(root.nodeType===3){const p=root.parentElement;if(p&&!p.closest(NOTR)){const v=trS(root.nodeValue);if(v!==root.nodeValue)root.nodeValue=v;}return;}
    if(root.nodeType!==1||root.closest?.(NOTR))return;
    const w=document.createTreeWalker(root,NodeFilter.SHOW_TEXT,{acceptNode:n=>n.parentElement&&n.parentElement.closest(NOTR)?NodeFilter.FILTER_REJECT:NodeFilter.FILTER_ACCEPT});
    for(let n=w.nextNode();n;n=w.nextNode()){const v=trS(n.nodeValue);if(v!==n.nodeValue)n.nodeValue=v;}
    for(const e of [root,...root.querySelectorAll('[placeholder],[title]')]){
      if(e.closest&&e.closest(NOTR))continue;
      for(const a of ['placeholder','title']){const v=e.getAttribute&&e.getAttribute(a);if(v){const t=trS(v);if(t!==v)e.setAttribute(a,t);}}}
  }finally{trBusy=false;}
}
if(LANG==='en'){
  document.documentElement.lang='en';
  const _c=window.confirm.bind(window),_a=window.alert.bind(window);window.confirm=m=>_c(trS(m));window.alert=m=>_a(trS(m));
  new MutationObserver(ms=>{if(trBusy)return;for(const m of ms){if(m.type==='characterData')trTree(m.target);else for(const n of m.addedNodes)trTree(n);}})
    .observe(document.body,{childList:true,subtree:true,characterData:true});
  addEventListener('DOMContentLoaded',()=>trTree(document.body));setTimeout(()=>trTree(document.body),0);
}
// flags: TR / EN (in the top strip and on the pairing screen)
const FLAG_TR='<svg viewBox="0 0 30 20" width="26" height="17"><rect width="30" height="20" fill="#e30a17"/><circle cx="11" cy="10" r="5" fill="#fff"/><circle cx="12.3" cy="10" r="4" fill="#e30a17"/><polygon fill="#fff" points="17.2,10 15.1,10.8 15.4,8.6 14,7 16.2,7.3 17.2,5.3 18.2,7.3 20.4,7 19,8.6 19.3,10.8" transform="rotate(-18 17.2 8.4) translate(0,1.4)"/></svg>';
const FLAG_EN='<svg viewBox="0 0 60 30" width="26" height="17"><clipPath id="ukc"><rect width="60" height="30"/></clipPath><g clip-path="url(#ukc)"><rect width="60" height="30" fill="#012169"/><path d="M0,0 60,30M60,0 0,30" stroke="#fff" stroke-width="6"/><path d="M0,0 60,30M60,0 0,30" stroke="#c8102e" stroke-width="2.4"/><path d="M30,0v30M0,15h60" stroke="#fff" stroke-width="10"/><path d="M30,0v30M0,15h60" stroke="#c8102e" stroke-width="6"/></g></svg>';
function langFlags(){return `<span class="flags" data-notr><button class="flag${LANG==='tr'?' on':''}" data-lang="tr" title="Türkçe">${FLAG_TR}</button><button class="flag${LANG==='en'?' on':''}" data-lang="en" title="English">${FLAG_EN}</button></span>`;}
function setLang(l){if(l===LANG)return;try{localStorage.setItem('sro_lang',l);}catch(e){}location.reload();}
document.addEventListener('click',e=>{const b=e.target.closest&&e.target.closest('[data-lang]');if(b)setLang(b.dataset.lang);});
$('#tbFlags').innerHTML=langFlags();$('#pairFlags').innerHTML=langFlags();
const TR={Weapon:'silah',Shield:'kalkan',Armor:'zırh',Accessory:'aksesuar'};

/* ---------- skin ---------- */
function skin(){
  const tile=A('interface/ifcommon/bg_tile/com_bg_tile_a.ddj');
  document.documentElement.style.background=`#0b0b0b url(${tile}) repeat`;
  const fp={lu:'left_up',mu:'mid_up',ru:'right_up',ls:'left_side',rs:'right_side',ld:'left_down',md:'mid_down',rd:'right_down'};
  for(const w of $$('.win')){
    if(w.dataset.skinned)continue;w.dataset.skinned=1;
    w.style.background=`rgba(0,0,0,.35) url(${tile}) repeat`;
    for(const k in fp){const d=document.createElement('div');d.className='f f-'+k;d.style.backgroundImage=`url(${A('interface/frame/game_window_'+fp[k]+'.ddj')})`;w.appendChild(d);}
    const t=document.createElement('div');t.className='wtitle';t.textContent=w.dataset.title||'';w.appendChild(t);
  }
  skinButtons();
  $('#parch').style.backgroundImage=`url(${A('interface/alchemy/alcm_window_2.ddj')})`;
  setMode(mode,true);setAlBtn();fit();skinSocial();renderStall();renderEx();
}
/* elixir window = alcm_window_reinforcement (red gems); stone window = alcm_window_allowance (green gems, same layout) */
function setMode(m,quiet){
  if(busy)return;
  mode=m;
  $('#alcmBody').style.backgroundImage=`url(${A('interface/alchemy/'+(m==='stone'?'alcm_window_allowance':'alcm_window_reinforcement')+'.ddj')})`;
  for(const t of $$('.atab')){const on=t.dataset.mode===m;t.classList.toggle('on',on);t.style.backgroundImage=`url(${A('interface/alchemy/alcm_tab_'+(on?'on':'off')+'.ddj')})`;}
  if(!quiet){mats=[null,null,null,null];autoFill();renderInv();renderAlchemy();}
}
for(const t of $$('.atab'))t.onclick=()=>setMode(t.dataset.mode);
function skinButtons(root){
  const btn=A('interface/ifcommon/com_button.ddj'),btnF=A('interface/ifcommon/com_button_focus.ddj'),btnP=A('interface/ifcommon/com_button_press.ddj');
  for(const b of (root||document).querySelectorAll('.btn')){if(b.dataset.sk)continue;b.dataset.sk=1;b.style.backgroundImage=`url(${btn})`;
    b.onpointerenter=()=>b.style.backgroundImage=`url(${btnF})`;b.onpointerleave=()=>b.style.backgroundImage=`url(${btn})`;
    b.onpointerdown=()=>b.style.backgroundImage=`url(${btnP})`;b.onpointerup=()=>b.style.backgroundImage=`url(${btnF})`;}
}
function setAlBtn(state){const g=$('#alGo');const s=g.disabled?'_disable':(state||'');g.style.backgroundImage=`url(${A('interface/alchemy/alcm_button'+s+'.ddj')})`;}
$('#alGo').onpointerenter=()=>setAlBtn('_focus');$('#alGo').onpointerleave=()=>setAlBtn();
$('#alGo').onpointerdown=()=>setAlBtn('_press');$('#alGo').onpointerup=()=>setAlBtn('_focus');
// scale the fixed-size alchemy window to the screen; skipped while its tab is hidden (width 0), redone on tab change
function fit(){const w=$('#alcmWrap').clientWidth;if(!w)return;const s=Math.min(1.25,w/376);$('#alcm').style.transform=`scale(${s})`;$('#alcmWrap').style.height=(252*s)+'px';}
addEventListener('resize',fit);
// buttons drawn later (lists, dialogs, tabs) get the game's button texture too
let skinQueued=false;
new MutationObserver(()=>{if(skinQueued)return;skinQueued=true;requestAnimationFrame(()=>{skinQueued=false;try{skinButtons();}catch(e){}});})
  .observe(document.body,{childList:true,subtree:true});

/* ---------- api ---------- */
function toast(t,bad){const e=$('#toast');e.textContent=t;e.style.color=bad?'#ff8a7a':'';e.style.display='block';clearTimeout(e._t);e._t=setTimeout(()=>e.style.display='none',2800);}
function show(v){$('#pair').classList.toggle('hidden',v!=='pair');$('#app').classList.toggle('hidden',v!=='app');skin();}
async function jget(p){const r=await sfetch(p,{headers:{Authorization:'Bearer '+token}});if(r.status===401){logout();throw new Error('yetki');}return r.json();}
async function jpost(p,b){const r=await sfetch(p,{method:'POST',headers:{Authorization:'Bearer '+token,'Content-Type':'application/json'},body:JSON.stringify(Object.assign({pid:pid||undefined},b))});if(r.status===401){logout();throw new Error('yetki');}return r.json();}
function logout(){token='';localStorage.removeItem('sro_token');show('pair');}

/* ---------- this PC: client folder ---------- */
async function loadSetup(){
  // game folders are chosen in the SroRemote window now; the panel never shows this section (PC or phone)
  return;
  try{
    const s=await (await fetch(api+'/setup')).json();
    $('#setup').classList.remove('hidden');skin();
    $('#setupDir').textContent=s.clientDir||'(seçilmedi)';$('#setupDir').dataset.dir=s.clientDir||'';
    const dl=s.dirs||[];const norm=p=>String(p||'').replace(/[\\/]+$/,'').toLowerCase();
    $('#setupDirs').innerHTML=dl.length?dl.map(d=>`<div class="dir${d.main?' main':''}"><span title="${esc(d.path)}">${esc(d.path)}</span>${d.exists?'':'<span class="warnc">yok</span>'}
        <span class="${d.mediaOk?'okc':'warnc'}">${d.mediaOk?'Media.pk2 ✓':'Media.pk2 okunamadı'}</span>
        ${norm(d.path)===norm(s.assetDir)?'<span class="okc">görseller buradan</span>':''}
        ${d.main?'':`<button class="btn sm" data-main="${esc(d.path)}">Ana yap</button>`}<button class="btn sm" data-rm="${esc(d.path)}">Kaldır</button></div>`).join('')
      :'<span class="warnc">Henüz klasör eklenmedi — "Klasör Ekle" ile oyun klasörünü göster.</span>';
    for(const b of $$('#setupDirs [data-rm]'))b.onclick=async()=>{await fetch(api+'/setup/remove',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({dir:b.dataset.rm})});toast('Klasör kaldırıldı');loadSetup();loadChars();};
    for(const b of $$('#setupDirs [data-main]'))b.onclick=async()=>{const j=await (await fetch(api+'/setup/dir',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({dir:b.dataset.main})})).json();j.ok?toast('Ana klasör değişti'):toast(j.error||'olmadı',1);loadSetup();};
    $('#setupState').innerHTML=!s.clientDir?'':s.mediaOk?`<span class="okc">Görseller: ${esc(s.assetDir)} · Media.pk2 okundu · ${fmt(s.items)} item</span>`
      :(s.items>0?`<span class="warnc">Hiçbir klasörde Media.pk2 okunamadı — önbellekten çalışıyor (${fmt(s.items)} item)</span>`:`<span class="warnc">Media.pk2 okunamadı ve önbellek boş: görseller/item adları görünmez, kontrol yine çalışır.</span>`);
    $('#setup').style.borderColor='';
    const ex=s.exes||[];
    $('#setupExes').innerHTML=!s.clientDir?'<span class="mut">Önce klasör seç.</span>':!ex.length?'<span class="warnc">Bu klasörde exe yok.</span>':
      ex.map(e=>`<label class="exe${e.isClient?'':' no'}"><input type="radio" name="cexe" value="${esc(e.name)}" ${e.isClient?'':'disabled'} ${s.clientExe&&e.name.toLowerCase()===s.clientExe.toLowerCase()?'checked':''}>
        <span>${esc(e.name)}</span><span class="mut">${e.isClient?'oyun clienti ✓':'oyun clienti değil'}</span></label>`).join('');
    for(const r of $$('#setupExes input'))r.onchange=async()=>{const j=await (await fetch(api+'/setup/exe',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({name:r.value})})).json();
      j.ok?toast(r.value+' seçildi'):toast(j.error||'olmadı',1);loadSetup();};
  }catch(e){}
}
// folder browser inside the page (the Windows dialog can open behind the browser)
let fbPath='';
async function fbOpen(p){
  const j=await (await fetch(api+'/setup/browse?path='+encodeURIComponent(p||''))).json();
  if(j.error)return toast(j.error,1);
  fbPath=j.path;$('#fbPath').value=j.path;
  $('#fbCur').innerHTML=j.path?(j.isGame?'<span class="okc">Bu klasörde oyun clienti var ✓</span>':'Bu klasörde oyun clienti yok; içine gir ya da başka klasör seç.'):'Sürücü seç';
  $('#fbUse').disabled=!j.isGame;$('#fbUse').classList.toggle('dis',!j.isGame);
  const rows=[];if(j.parent!==null)rows.push(`<div data-p="${esc(j.parent)}">⬆ üst klasör</div>`);
  for(const d of j.dirs)rows.push(`<div data-p="${esc(d.path)}"${d.isGame?' class="game"':''}>📁 ${esc(d.name)}${d.isGame?' <b>· oyun klasörü</b>':''}</div>`);
  $('#fbList').innerHTML=rows.join('')||'<span class="mut">Alt klasör yok</span>';
  for(const r of $$('#fbList [data-p]'))r.onclick=()=>fbOpen(r.dataset.p);
}
$('#pickDir').onclick=()=>{$('#fb').classList.remove('hidden');fbOpen($('#setupDir').dataset.dir||'');};
$('#fbGo').onclick=()=>fbOpen($('#fbPath').value.trim().replace(/^"|"$/g,''));
$('#fbPath').onkeydown=e=>{if(e.key==='Enter')$('#fbGo').click();};
$('#fbClose').onclick=()=>$('#fb').classList.add('hidden');
$('#fbUse').onclick=async()=>{
  const r=await (await fetch(api+'/setup/dir',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({dir:fbPath})})).json();
  if(r.ok){toast('Klasör kaydedildi');$('#fb').classList.add('hidden');loadSetup();}else toast(r.error||'olmadı',1);
};
$('#pickNative').onclick=async()=>{
  toast('Windows klasör penceresi açıldı; görmüyorsan görev çubuğuna bak');
  const r=await (await fetch(api+'/setup/pick',{method:'POST'})).json();
  if(r.ok){toast('Klasör kaydedildi');loadSetup();}else if(!r.cancelled)toast(r.error||'olmadı',1);
};

/* ---------- pairing ---------- */
// another device always gives the password too (the PC itself does not)
if(SRV)$('#pairPin').classList.remove('hidden');
else fetch(api+'/ping').then(r=>r.json()).then(j=>{if(!j.local)$('#pairPin').classList.remove('hidden');}).catch(()=>{});
// a readable name for the PC's "trust this device?" question
function deviceName(){const u=navigator.userAgent;let m;
  if((m=u.match(/Android [\d.]+; ([^;)]+?)( Build|\))/)))return 'Android · '+m[1].trim();
  if(/iPhone/.test(u))return 'iPhone';if(/iPad/.test(u))return 'iPad';
  if(/Windows/.test(u))return 'Windows PC';if(/Mac OS/.test(u))return 'Mac';return navigator.platform||'telefon';}
let pairPoll=null;
async function pairWith(code){
  const pb={code,pin:$('#pairPin').value,device:deviceName()};
  if(SRV){if(!window.crypto||!crypto.subtle){toast('Bu tarayıcı güvenli bağlantı desteklemiyor (https gerekli)',1);return;}
    const k=await devKey(true);pb.pubkey=b64(await crypto.subtle.exportKey('spki',k.publicKey));}
  const r=await fetch(api+'/pair',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(pb)});
  if(SRV&&r.headers.get('X-Sro-Bridge'))setBridge(r.headers.get('X-Sro-Bridge'));
  const j=await r.json();
  if(j.token){paired(j.token);return;}
  if(!j.pending){toast(j.error||'Kod geçersiz',1);return;}
  // wait for "trust this device" on the PC
  $('#pairWait').classList.remove('hidden');$('#pairBtn').disabled=true;clearInterval(pairPoll);
  pairPoll=setInterval(async()=>{try{const s=await (await sfetch('/pair/status?id='+encodeURIComponent(j.id))).json();
    if(s.state==='pending')return;
    clearInterval(pairPoll);$('#pairWait').classList.add('hidden');$('#pairBtn').disabled=false;
    if(s.state==='approved'&&(s.token||s.device))paired(s.token||s.device);
    else toast(s.state==='denied'?'PC bu cihazı reddetti':'Onay süresi doldu, yeni kodla tekrar dene',1);}catch(e){}},1500);
}
function paired(t){token=t;localStorage.setItem('sro_token',token);show('app');start();toast('Eşleşti');}
$('#pairBtn').onclick=()=>{const c=$('#code').value.trim();
  if(!/^\d{9}$/.test(c)){toast('9 haneli kodu gir',1);return;}
  if(!$('#pairPin').classList.contains('hidden')&&!$('#pairPin').value){toast('Şifreyi gir',1);return;}
  pairWith(c);};
if(isLocal){$('#autoPair').classList.remove('hidden');$('#autoPair').onclick=async()=>{const j=await (await fetch(api+'/newcode')).json();j.code?pairWith(j.code):toast('Kod alınamadı',1);};}
$('#logout').onclick=logout;

/* ---------- characters ---------- */
async function loadChars(){
  try{
    const list=await jget('/chars');
    if(!list.length){$('#chars').innerHTML='<span class="mut">Açık oyun yok.</span>';return;}
    if(!pid||!list.some(c=>c.pid===pid)){const first=list.find(c=>c.loggedIn)||list[0];choose(first.pid,true);}
    $('#chars').innerHTML=list.map(c=>`<div class="char${c.pid===pid?' sel':''}${c.loggedIn?'':' off'}" data-pid="${c.pid}">
      <div><span class="name">${c.loggedIn?esc(c.name):'(giriş yapılmamış)'}</span> ${c.loggedIn?'<span class="lv">Lv.'+c.level+'</span>':''}</div>
      <div class="g mut">${esc(c.exe||c.game)}<br>${esc(c.game)} · pid ${c.pid}</div></div>`).join('');
    for(const d of $$('.char'))d.onclick=()=>choose(+d.dataset.pid);
  }catch(e){}
}
function choose(p,quiet){
  if(p===pid&&!quiet)return;
  pid=p;localStorage.setItem('sro_pid',String(p));
  sel=null;mats=[null,null,null,null];inv=[];equip=[];page=0;chatLines=[];chatKey='';pmPartner=null;pmListOpen=false;players=[];plSel=null;exWho=null;exItems=[];exView=null;if(typeof party!=='undefined'){party=null;qSel=null;}stallItems=Array(10).fill(null);stallState='';
  if(typeof renderStall==='function'){renderStall();renderEx();}
  if($('#plist'))$('#plist').innerHTML='';
  for(const d of $$('.char'))d.classList.toggle('sel',+d.dataset.pid===pid);
  if(!quiet){poll();loadInv();loadChat();}
}

/* ---------- character ---------- */
function bar(fill,txt,cur,max,label){$(fill).style.width=(max>0?Math.min(100,100*cur/max):0)+'%';$(txt).textContent=`${label} ${fmt(cur)} / ${fmt(max)}`;}
async function poll(){
  try{
    const asked=pid,s=await jget('/state?'+Q());
    if(asked!==pid||(s.pid&&pid&&s.pid!==pid))return;
    $('#dot').classList.toggle('on',!!s.gameRunning);
    if(!s.gameRunning){$('#cname').textContent='(oyun kapalı)';return;}
    const c=s.character||{};
    $('#cname').textContent=c['char.name']??'—';$('#clevel').textContent=c['char.level']??'—';
    if(c['char.gold']!=null)$('#gold').textContent=fmt(c['char.gold']);
    bar('#hpbar','#hptxt',+c['char.hp']||0,+c['char.hpMax']||0,'HP');
    bar('#mpbar','#mptxt',+c['char.mp']||0,+c['char.mpMax']||0,'MP');
    $('#cpos').textContent=`Bölge ${c['char.region']??'?'} · X ${Math.round(c['char.posX']||0)} · Z ${Math.round(c['char.posZ']||0)}`;
  }catch(e){}
}

/* ---------- inventory ---------- */
async function loadInv(quiet){
  if(!quiet)$('#invmeta').textContent='taranıyor…';
  try{
    const asked=pid,s=await jget('/state?inv=1&'+Q());
    if(asked!==pid||(s.pid&&pid&&s.pid!==pid))return null; // answer for a character we already switched away from
    if(s.inventoryError||s.error){$('#grid').innerHTML='<span class="mut">'+esc(s.inventoryError||s.error)+'</span>';$('#invmeta').textContent='';return null;}
    inv=s.inventory||[];bag={first:s.bagFirst,last:s.bagLast};equip=s.equipment||[];
    if(sel)sel=inv.find(i=>i.slot===sel.slot&&i.item===sel.item)||null;
    refreshMats();
    renderInv();renderAlchemy();
    $('#invmeta').textContent=inv.length+' eşya · '+(bag.last-bag.first+1)+' slot';
    return inv;
  }catch(e){$('#grid').innerHTML='<span class="mut">okunamadı</span>';return null;}
}
const nameOf=it=>(it.name||('#'+it.item))+(it.kind==='Equipment'&&it.plus>0?' (+'+it.plus+')':'');
let page=0,equip=[];
const PAGE=32;
// equipment panel rows like the game: [helm, shoulder] [chest, hands] [legs, feet] [weapon, shield] [earring, necklace] [ring, ring]
const EQ=[[0,'helm'],[2,'shoulderguard'],[1,'mail'],[3,'gauntlet'],[4,'pants'],[5,'boots'],[6,'weapon'],[7,'shield'],[9,'earring'],[10,'necklace'],[11,'l_ring'],[12,'r_ring']];
function cellHtml(it,extra){
  const cnt=it.kind!=='Equipment'&&it.count>1?`<span class="cnt">${it.count}</span>`:'';
  const pl=it.kind==='Equipment'&&it.plus>0?`<span class="pl">+${it.plus}</span>`:'';
  return `<div class="cell${it.seal?' rare':''}${extra||''}"%DATA%>${it.icon?`<img src="${A(it.icon)}" alt="">`:''}${cnt}${pl}</div>`;
}
function renderInv(){
  const by=new Map(inv.map(i=>[i.slot,i])),total=bag.last-bag.first+1,pages=Math.max(1,Math.ceil(total/PAGE));
  if(page>=pages)page=0;
  $('#ptabs').innerHTML=Array.from({length:pages},(_,p)=>`<span class="ptab${p===page?' on':''}" data-p="${p}">Sayfa ${p+1}</span>`).join('');
  for(const t of $$('#ptabs .ptab'))t.onclick=()=>{page=+t.dataset.p;renderInv();};
  const from=bag.first+page*PAGE,to=Math.min(bag.last,from+PAGE-1);let h='',used=0;
  for(let s=from;s<=to;s++){
    const it=by.get(s);
    const extra=(sel&&sel.slot===s?' sel':'')+(matList().some(m=>m.slot===s)?' mat':'');
    if(!it){h+=`<div class="cell${extra}" data-slot="${s}"></div>`;continue;}
    used++;h+=cellHtml(it,extra).replace('%DATA%',` data-slot="${s}"`);
  }
  $('#pcount').textContent=used+' / '+(to-from+1);
  $('#grid').innerHTML=h||'<span class="mut">boş</span>';
  for(const c of $$('#grid .cell'))c.onclick=()=>{const it=inv.find(i=>i.slot===+c.dataset.slot);if(it)openTip(it,'inv');};
  const eb=new Map(equip.map(e=>[e.slot,e]));let e='';
  for(const [k,tex] of EQ){const it=eb.get(k);
    e+=it?cellHtml(it).replace('%DATA%',` data-eq="${k}"`):`<div class="cell eqempty" style="background-image:url(${A('interface/equipment/equip_slot_'+tex+'.ddj')})"></div>`;}
  $('#eqgrid').innerHTML=e;
  for(const c of $$('#eqgrid .cell[data-eq]'))c.onclick=()=>{const it=equip.find(x=>x.slot===+c.dataset.eq);if(it)openTip(it,'eq');};
}

/* ---------- item tooltip (game style) ---------- */
function rng(a){return a&&a.length===2&&a[0]!=null?`${a[0]} ~ ${a[1]}`:null;}
function line(k,v,cls){return v==null||v===''?'':`<div class="ln"><span>${k}</span><span${cls?` class="${cls}"`:''}>${v}</span></div>`;}
function openTip(it,from){
  const L=it.live||{};
  let h=`<div class="hd">${it.icon?`<img src="${A(it.icon)}">`:''}<div><div class="nm${it.seal?' rare':''}">${esc(nameOf(it))}</div>${it.seal?`<div class="sx">Seal of ${it.seal}</div>`:''}</div></div>`;
  if(it.kind==='Equipment'){
    h+=line('Tür',esc(it.typeName))+(it.twoHanded?line('Takılma','Çift el'):'')+line('Derece',it.degree+'. derece');
    h+='<div class="sepr"></div>';
    if(it.target==='Weapon'){h+=line('Fiz. saldırı',rng(L.phyAtk))+line('Büyü saldırısı',rng(L.magAtk))+line('İsabet',L.hitRate)+line('Kritik',L.critical)+(it.range?line('Saldırı mesafesi',(it.range/10).toFixed(1)+' m'):'');}
    if(it.target==='Armor'||it.target==='Shield'){h+=line('Fiz. savunma',L.phyDef!=null?(+L.phyDef).toFixed(1):null)+line('Büyü savunması',L.magDef!=null?(+L.magDef).toFixed(1):null)+line('Parry',L.parry)+line('Blok oranı',L.blockRatio);}
    if(it.target==='Accessory'){h+=line('Fiz. emilim',L.phyAbsorb!=null?(+L.phyAbsorb).toFixed(1):null);}
    h+=line('Dayanıklılık',it.durability!=null?`${it.durability} / ${it.durMax}`:null,it.durability<=it.durMax*0.2?'red':'');
    if(it.magic&&it.magic.length){h+='<div class="sepr"></div>';for(const m of it.magic)h+=`<div class="ln"><span class="blue">${esc(m.text)}</span><span></span></div>`;}
    h+='<div class="sepr"></div>';
    h+=line('Gereken seviye',it.reqLevel||null)+(it.gender===0?line('Cinsiyet','Kadın'):it.gender===1?line('Cinsiyet','Erkek'):'');
  }else{
    if(it.kind==='Elixir')h+=line('Tür','Elixir ('+(TR[it.target]||'?')+')');
    if(it.kind==='LuckyPowder')h+=line('Tür','Lucky powder · '+it.degree+'. derece');
    if(it.kind==='MagicStone')h+=line('Tür','Magic stone · '+it.degree+'. derece');
    if(it.kind==='AttrStone')h+=line('Tür','Attribute stone · '+it.degree+'. derece');
    h+=line('Adet',`${it.count} / ${it.maxStack}`);
  }
  h+=line('Satış fiyatı',it.sellPrice?fmt(it.sellPrice)+' gold':null);
  h+=`<div class="ln"><span class="mut">slot ${it.slot}</span><span></span></div>`;
  const acts=[];
  if(from==='inv'&&it.equipSlot>=0&&it.kind==='Equipment')acts.push('<button class="btn sm" data-a="equip">Giy</button>');
  if(from==='inv'&&it.kind==='Equipment'&&it.target!=='None')acts.push('<button class="btn sm" data-a="alch">Alchemy\'ye koy</button>');
  if(from==='inv'&&(it.kind==='MagicStone'||it.kind==='AttrStone'))acts.push('<button class="btn sm" data-a="stone">Taş olarak koy</button>');
  if(from==='inv'&&sel&&mode==='elixir'&&['Elixir','LuckyPowder','Other'].includes(it.kind)&&!matList().some(m=>m.slot===it.slot))acts.push('<button class="btn sm" data-a="mat">Malzeme ekle</button>');
  if(from==='alch')acts.push('<button class="btn sm" data-a="change">Değiştir</button><button class="btn sm" data-a="remove">Çıkar</button>');
  if(from==='eq')acts.push('<button class="btn sm" data-a="unequip">Çıkar</button>');
  if(from==='inv'&&it.kind!=='Equipment'&&it.count>1)acts.push('<button class="btn sm" data-a="split">Böl</button>');
  if(from==='inv'&&usable(it))acts.unshift('<button class="btn sm" data-a="use">Kullan</button>');
  acts.push('<button class="btn sm" data-a="close">Kapat</button>');
  h+=`<div class="acts">${acts.join('')}</div>`;
  $('#tt').innerHTML=h;skinButtons($('#tt'));$('#tipWrap').classList.remove('hidden');
  for(const b of $$('#tt [data-a]'))b.onclick=()=>tipAction(b.dataset.a,it);
}
$('#tipWrap').onclick=e=>{if(e.target.id==='tipWrap')closeTip();};
function closeTip(){$('#tipWrap').classList.add('hidden');}
async function tipAction(a,it){
  closeTip();
  if(a==='equip'){
    const r=await jpost('/action',{action:'equipItem',slot:it.slot});
    if(r.ok){toast(nameOf(it)+' giyiliyor…');await sleep(900);loadInv(true);}else toast(r.error||'giyilemedi',1);
  }else if(a==='alch'){setItem(it);scrollTo({top:$('#alcmWrap').offsetTop-40,behavior:'smooth'});}
  else if(a==='mat'){const pos=it.kind==='Elixir'?0:it.kind==='LuckyPowder'?1:(mats[2]?3:2);putMat(pos,it);}
  else if(a==='stone'){if(mode!=='stone')setMode('stone');putMat(0,it);scrollTo({top:$('#alcmWrap').offsetTop-40,behavior:'smooth'});if(!sel)toast('Şimdi taş basılacak eşyayı seç (Alchemy\'ye koy)');}
  else if(a==='change'){openPicker('item');}
  else if(a==='unequip'){const r=await jpost('/action',{action:'unequip',slot:it.slot});if(r.ok){toast(nameOf(it)+' çıkarılıyor…');await sleep(900);loadInv(true);}else toast(r.error||'çıkarılamadı',1);}
  else if(a==='remove'){if(sel&&sel.slot===it.slot){sel=null;mats=[null,null,null,null];}else mats=mats.map(m=>m&&m.slot===it.slot?null:m);renderInv();renderAlchemy();}
  else if(a==='use')useFlow(it);
  else if(a==='split')askCount(it,{title:'Kaç tanesini ayıralım?',ok:'Böl',max:it.count-1,def:Math.floor(it.count/2)},async n=>{
    const ns=await splitStack(it,n);if(ns)toast(n+' adet slot '+ns+'\'e ayrıldı');});
}

/* ---------- use items (0x704C; item type comes from the client, see useItem action) ---------- */
// Consumables / mall items the character can use from the bag. Alchemy materials and arrows/bolts are left out.
const usable=it=>it.kind==='Other'&&it.count>0&&/^ITEM_(ETC|MALL)_/.test(it.code||'')&&!/AMMO|ARROW|BOLT|_STONE_|ELIXIR|POWDER|TABLET/.test(it.code||'');
async function useNow(it,extra,okText){
  const r=await jpost('/action',{action:'useItem',slot:it.slot,...(extra||{})}).catch(e=>({ok:false,error:e.message}));
  if(!r.ok){toast(r.error||'kullanılamadı',1);return r;}
  // the server's answer isn't visible to us; the bag is: a used item loses one from its stack right away
  // (seen live: pot 22->21, scroll 18->17). No drop = the game refused it (buff already on, no death point...).
  const before=it.count,slot=it.slot,item=it.item;
  setTimeout(async()=>{await loadInv(true);const n=inv.find(i=>i.slot===slot&&i.item===item);const now=n?n.count:0;
    if(now<before)toast(okText||(nameOf(it)+' kullanıldı'));
    else toast(nameOf(it)+': oyun kabul etmedi (aynı etki zaten açık olabilir veya şart sağlanmıyor)',1);},1200);
  return r;
}
function useFlow(it){
  const c=it.code||'';
  if(/REVERSE_RETURN/.test(c))return openReverse(it);
  if(/GLOBAL_CHATTING/.test(c))return openGlobal(it);
  if(/RETURN/.test(c))return useNow(it,null,nameOf(it)+' okunuyor… (karakter birkaç saniye içinde şehre döner)');
  useNow(it);
}
// game-like message box: msgbox textures + title icon
function msgBox(icon,title,body){
  $('#tt').innerHTML=`<div class="hd">${icon?`<img src="${A(icon)}">`:''}<div class="nm">${esc(title)}</div></div>${body}`;
  skinButtons($('#tt'));$('#tipWrap').classList.remove('hidden');
}
/* Reverse Return Scroll: last return point (mode 2), last death point (3), a place on the map (7 + point id).
   All three verified live 2026-11-30 (mode 3 answers "no death point" when you haven't died). */
let teleports=null;
async function openReverse(it){
  msgBox(it.icon,nameOf(it)+' · nereye?',`<div class="rv">
    <button class="btn" data-m="2">Son return kullanılan yer</button>
    <button class="btn" data-m="3">Son ölünen yer</button>
    <button class="btn" data-m="map">Haritadan yer seç…</button></div>
    <div class="acts"><button class="btn sm" id="rvNo">Vazgeç</button></div>`);
  $('#rvNo').onclick=closeTip;
  for(const b of $$('#tt [data-m]'))b.onclick=async()=>{
    if(b.dataset.m==='map')return pickPlace(it);
    closeTip();useNow(it,{mode:+b.dataset.m},b.dataset.m==='2'?'Son return noktasına gidiliyor…':'Son ölünen yere gidiliyor… (ölüm noktası yoksa oyun reddeder)');};
}
async function pickPlace(it){
  if(!teleports){try{teleports=await jget('/teleports?'+Q());}catch(e){teleports=[];}}
  const lv=+(($('#clevel')||{}).textContent||'').replace(/\D/g,'')||0;
  msgBox(it.icon,'Haritadan yer seç',`<div class="rvlist">${teleports.map(t=>{
      const lock=(t.minLevel&&lv&&lv<t.minLevel)||(t.maxLevel&&lv>t.maxLevel);
      return `<button class="btn sm${lock?' dis':''}" data-id="${t.id}">${esc(t.name)}${t.minLevel?` <span class="mut">(Lv ${t.minLevel}${t.maxLevel?'-'+t.maxLevel:'+'})</span>`:''}</button>`;}).join('')||'<span class="mut">Liste okunamadı</span>'}</div>
    <div class="acts"><button class="btn sm" id="rvBack">Geri</button></div>`);
  $('#rvBack').onclick=()=>openReverse(it);
  for(const b of $$('#tt [data-id]'))b.onclick=()=>{const t=teleports.find(x=>x.id===+b.dataset.id);closeTip();
    const hex=[0,8,16,24].map(s=>((t.id>>s)&255).toString(16).padStart(2,'0')).join('');
    useNow(it,{mode:7,extraHex:hex},t.name+' konumuna gidiliyor…');};
}
/* Global chatting: the game's message box with a text field; Tamam sends it with the item. Verified live. */
function openGlobal(it){
  msgBox('interface/messagebox/msgbox_chating_icon.ddj','Global Chatting',`
    <div class="gbox" style="background-image:url(${A('interface/messagebox/msgbox_blackbox.ddj')})"><textarea id="gMsg" maxlength="100" placeholder="Tüm oyunculara gidecek mesaj"></textarea></div>
    <div class="ln"><span class="mut">${it.count} adet kaldı · 1 tane harcanır</span><span class="mut" id="gLeft">100</span></div>
    <div class="acts"><button class="btn sm" id="gOk">Tamam</button><button class="btn sm" id="gNo">İptal</button></div>`);
  const m=$('#gMsg');m.focus();m.oninput=()=>$('#gLeft').textContent=100-m.value.length;
  $('#gNo').onclick=closeTip;
  $('#gOk').onclick=()=>{const t=m.value.trim();if(!t)return toast('Mesaj yaz',1);closeTip();useNow(it,{message:t},'Global mesaj gönderildi');};
}

/* Count picker used by Böl / Stall / Exchange: quick buttons like the game's quantity box. extra = more inputs. */
function askCount(it,o,onOk){
  const max=Math.max(1,o.max||it.count||1),def=Math.min(max,Math.max(1,o.def||1));
  $('#tt').innerHTML=`<div class="hd">${it.icon?`<img src="${A(it.icon)}">`:''}<div class="nm${it.seal?' rare':''}">${esc(nameOf(it))}</div></div>
    <div class="ln"><span>${esc(o.title)}</span><span class="mut">elde ${it.count}</span></div>
    <div class="qty"><button class="btn sm" data-q="-1">−</button><input id="qN" type="number" min="1" max="${max}" value="${def}"><button class="btn sm" data-q="1">+</button>
      <button class="btn sm" data-q="min">1</button><button class="btn sm" data-q="half">Yarısı</button><button class="btn sm" data-q="max">Hepsi (${max})</button></div>
    ${o.extra||''}
    <div class="acts"><button class="btn sm" id="qOk">${esc(o.ok)}</button><button class="btn sm" id="qNo">Vazgeç</button></div>`;
  skinButtons($('#tt'));$('#tipWrap').classList.remove('hidden');
  const n=$('#qN'),clamp=v=>Math.max(1,Math.min(max,Math.floor(+v||1)));
  for(const b of $$('#tt [data-q]'))b.onclick=()=>{const q=b.dataset.q;
    n.value=q==='min'?1:q==='max'?max:q==='half'?clamp(max/2):clamp(+n.value+(+q));};
  $('#qNo').onclick=closeTip;
  $('#qOk').onclick=()=>{const v=clamp(n.value);if(o.check&&!o.check())return;closeTip();onOk(v);};
}
/* Split a stack: move `count` of it into the first empty bag slot (0x7034 type 0 with a count), then wait until the
   bag shows the new stack. Returns the new slot or null. */
async function splitStack(it,count){
  if(count<1||count>=it.count){toast('Geçersiz adet',1);return null;}
  const used=new Set(inv.map(i=>i.slot));let dst=-1;
  for(let s=bag.first;s<=bag.last;s++)if(!used.has(s)){dst=s;break;}
  if(dst<0){toast('Çantada boş slot yok',1);return null;}
  const r=await jpost('/action',{action:'move',src:it.slot,dst,count}).catch(e=>({ok:false,error:e.message}));
  if(!r.ok){toast(r.error||'bölünemedi',1);return null;}
  for(let k=0;k<8;k++){await sleep(400);await loadInv(true);const n=inv.find(i=>i.slot===dst);if(n&&n.item===it.item&&n.count===count)return dst;}
  toast('Bölme oyunda görünmedi',1);return null;
}

/* ---------- alchemy ---------- */
/* Put the item to work on. A different item starts with fresh materials; the same one keeps them. */
function setItem(it){
  if(!sel||sel.slot!==it.slot||sel.item!==it.item)mats=[null,null,null,null];
  sel=it;autoFill();renderInv();renderAlchemy();
}
function putMat(pos,it){
  mats=mats.map((m,i)=>i!==pos&&m&&it&&m.slot===it.slot?null:m); // one stack can't sit in two slots
  mats[pos]=it||null;renderInv();renderAlchemy();
}
const isStone=i=>i.kind==='MagicStone'||i.kind==='AttrStone';
function stoneCands(){return sel?inv.filter(i=>isStone(i)&&i.count>0&&i.degree===sel.degree):[];}
/* Fill only the EMPTY positions; whatever the player chose stays. */
function autoFill(){
  if(!sel)return;
  if(mode==='stone'){
    if(!mats[0]){const c=stoneCands(),types=[...new Set(c.map(s=>s.item))];if(types.length===1)mats[0]=c[0];}
    return;
  }
  const used=new Set(matList().map(m=>m.slot));
  if(!mats[0])mats[0]=inv.find(i=>i.kind==='Elixir'&&i.target===sel.target&&i.count>0&&!used.has(i.slot))||null;
  if(!mats[1])mats[1]=inv.find(i=>i.kind==='LuckyPowder'&&i.degree===sel.degree&&i.count>0&&!used.has(i.slot))||null;
}
/* After a refresh: keep each chosen stack while it lasts; when it runs out use another stack of the SAME item. */
function refreshMats(){
  mats=mats.map((m,i)=>{
    if(!m)return null;
    const same=inv.find(x=>x.slot===m.slot&&x.item===m.item&&x.count>0);
    if(same)return same;
    return inv.find(x=>x.item===m.item&&x.count>0&&!mats.some((y,j)=>j!==i&&y&&y.slot===x.slot))||null;
  });
}
function slotHtml(it){return it?`<img src="${A(it.icon)}" alt="">${it.count>1&&it.kind!=='Equipment'?`<span class="cnt">${it.count}</span>`:''}`:'';}
function renderAlchemy(){
  const a=$('#aItem');a.innerHTML=slotHtml(sel);a.classList.toggle('empty',!sel);
  for(const d of $$('.aslot[data-m]')){
    const i=+d.dataset.m,m=mats[i],usable=mode==='elixir'||i===0;
    d.innerHTML=slotHtml(m);d.classList.toggle('empty',!m);d.style.pointerEvents=usable?'':'none';
  }
  let p;
  if(mode==='stone'){
    const st=mats[0];
    if(!sel)p='Taş modu: envanterde bir eşyaya dokun → <b>Alchemy\'ye koy</b>. Aynı dereceli taş otomatik konur.';
    else{
      p=`<b>${esc(nameOf(sel))}</b> · ${sel.degree}. derece`+(sel.magic&&sel.magic.length?' · '+sel.magic.map(m=>esc(m.text)).join(', '):'')+'<br>';
      if(st)p+=`Taş: ${esc(st.name)} (${st.count})`+(st.degree!==sel.degree?` <span class="warn">— derece uymuyor (${st.degree} ≠ ${sel.degree})</span>`:'')+' <span style="color:#6b5631">· değiştirmek için taşa dokun</span>';
      else{
        const c=stoneCands(),types=[...new Map(c.map(s=>[s.item,s])).values()];
        p+=types.length?'<b>Hangi taş?</b> '+types.map(s=>`<span class="pick" data-slot="${s.slot}"><img src="${A(s.icon)}">${esc((s.name||'').replace(/^(Magic|Attribute) stone of /i,'').replace(/\(Lvl\.\d+\)/,''))}</span>`).join(''):`<span class="warn">Çantada ${sel.degree}. derece taş yok</span>`;
      }
    }
    $('#parch').innerHTML=p;
    for(const k of $$('#parch .pick'))k.onclick=()=>putMat(0,inv.find(i=>i.slot===+k.dataset.slot));
    $('#alGo').disabled=busy||!(sel&&st);setAlBtn();
    return;
  }
  const elx=mats[0],pwd=mats[1];
  if(!sel)p='Envanterde bir eşyaya dokun → <b>Alchemy\'ye koy</b>. Uygun elixir ve aynı dereceli lucky powder otomatik konur; değiştirmek için slotlara dokun.';
  else{
    p=`<b>${esc(nameOf(sel))}</b> · ${sel.degree}. derece · ${esc(sel.typeName||'')}<br>`;
    p+=elx?`Elixir: ${esc(elx.name)} (${elx.count})`:`<span class="warn">Elixir yok — 1. slota dokunup çantadan seç</span>`;
    p+=' · '+(pwd?`${esc(pwd.name)} (${pwd.count})`:`<span class="warn">Lucky powder yok — + düşebilir (2. slot)</span>`);
  }
  $('#parch').innerHTML=p;
  $('#alGo').disabled=busy||!(sel&&matList().length>0);setAlBtn();
}
$('#aItem').onclick=()=>{if(busy)return;sel?openTip(sel,'alch'):openPicker('item');};
for(const d of $$('.aslot[data-m]'))d.onclick=()=>{if(!busy)openPicker(+d.dataset.m);};

/* ---------- bag picker: the whole bag, suitable items green, anything can be chosen ---------- */
let pickPos=null;
function pickInfo(pos){
  if(pos==='item')return {title:'Eşya seç',ok:i=>i.kind==='Equipment'&&i.target!=='None',only:i=>i.kind==='Equipment'};
  if(mode==='stone')return {title:'Taş seç',ok:i=>isStone(i)&&(!sel||i.degree===sel.degree),only:i=>i.kind!=='Equipment'};
  if(pos===0)return {title:'Elixir seç',ok:i=>i.kind==='Elixir'&&(!sel||i.target===sel.target),only:i=>i.kind!=='Equipment'};
  if(pos===1)return {title:'Lucky powder seç',ok:i=>i.kind==='LuckyPowder'&&(!sel||i.degree===sel.degree),only:i=>i.kind!=='Equipment'};
  return {title:'Ek malzeme seç',ok:i=>['Elixir','LuckyPowder'].includes(i.kind),only:i=>i.kind!=='Equipment'};
}
function openPicker(pos){
  // pos: 'item' | material index | {title, ok, onPick} for other screens (exchange, stall)
  pickPos=pos;const custom=typeof pos==='object',P=custom?Object.assign({only:()=>true},pos):pickInfo(pos),cur=custom?null:(pos==='item'?sel:mats[pos]);
  $('#pkTitle').textContent=P.title;
  $('#pkCur').innerHTML=cur?`Şu an: <span style="color:#fff">${esc(nameOf(cur))}</span>${cur.count>1&&cur.kind!=='Equipment'?' ('+cur.count+')':''}`:'<span class="mut">Şu an boş</span>';
  const by=new Map(inv.map(i=>[i.slot,i]));let h='';
  for(let s=bag.first;s<=bag.last;s++){
    const it=by.get(s);
    if(!it){h+=`<div class="cell dim"></div>`;continue;}
    const c='cell'+(cur&&cur.slot===s?' cur':P.ok(it)?' cand':' dim');
    const cnt=it.kind!=='Equipment'&&it.count>1?`<span class="cnt">${it.count}</span>`:'';
    const pl=it.kind==='Equipment'&&it.plus>0?`<span class="pl">+${it.plus}</span>`:'';
    h+=`<div class="${c}" data-slot="${s}" title="${esc(nameOf(it))}"><img src="${A(it.icon)}" alt="">${cnt}${pl}</div>`;
  }
  $('#pkGrid').innerHTML=h;
  for(const c of $$('#pkGrid .cell[data-slot]'))c.onclick=()=>{
    const it=by.get(+c.dataset.slot);if(!it)return;
    if(custom){closePicker();P.onPick(it);return;}
    if(!P.only(it))return toast(pos==='item'?'Buraya sadece ekipman konur':'Ekipman malzeme olamaz',1);
    if(pos==='item'){if(sel&&it.slot===sel.slot)return closePicker();setItem(it);}else{if(sel&&it.slot===sel.slot)return;putMat(pos,it);}
    closePicker();
  };
  $('#pkClear').classList.toggle('hidden',!cur);
  skinButtons($('#pickWrap'));$('#pickWrap').classList.remove('hidden');
}
function closePicker(){$('#pickWrap').classList.add('hidden');pickPos=null;}
$('#pkClose').onclick=closePicker;
$('#pickWrap').onclick=e=>{if(e.target.id==='pickWrap')closePicker();};
$('#pkClear').onclick=()=>{if(pickPos==='item'){sel=null;mats=[null,null,null,null];renderInv();renderAlchemy();}else if(pickPos!=null)putMat(pickPos,null);closePicker();};

/* ---------- last result on the alchemy window (30 s) ---------- */
function showResult(text,sub,cls){
  const e=$('#alRes');e.className='alres '+(cls||'');e.innerHTML=esc(text)+(sub?`<small>${esc(sub)}</small>`:'');e.style.opacity='1';
  clearTimeout(e._t);clearTimeout(e._h);
  e._t=setTimeout(()=>{e.style.opacity='0';e._h=setTimeout(()=>e.classList.add('hidden'),700);},30000);
}
function playFx(name,loops){
  return new Promise(res=>{
    const fx=$('#fx');fx.style.backgroundImage=`url(${A('interface/alchemy/alcm_effect_'+name+'.ddj')})`;fx.style.display='block';
    let f=0,total=16*(loops||1);
    const t=setInterval(()=>{const i=f%16;fx.style.backgroundPosition=`${-(i%4)*128}px ${-Math.floor(i/4)*128}px`;if(++f>=total){clearInterval(t);fx.style.display='none';res();}},55);
  });
}
$('#alGo').onclick=async()=>{
  if(!sel||busy)return;
  if(mode==='stone')return stoneGo();
  const used=matList();if(!used.length)return;
  busy=true;renderAlchemy();
  const before=sel.plus|0,slot=sel.slot,item=sel.item,name=sel.name;
  const fxP=playFx('prepare',2);
  const r=await jpost('/action',{action:'alchemy',itemSlot:slot,materials:used.map(m=>m.slot)}).catch(e=>({ok:false,error:e.message}));
  if(!r.ok){busy=false;renderAlchemy();toast(r.error||'gönderilemedi',1);return;}
  await fxP;
  // Wait for BOTH the +level change and the used materials going down (the server sends them as separate
  // messages; reading in between once re-sent an elixir that was already used up - 2026-11-30 02:45:51).
  let after=before,seen=false,changed=false;
  for(let i=0;i<10;i++){await sleep(600);await loadInv(true);
    const it=inv.find(x=>x.slot===slot&&x.item===item);if(it){seen=true;if((it.plus|0)!==before){after=it.plus|0;changed=true;}}
    if(changed&&used.every(m=>{const n=inv.find(x=>x.slot===m.slot&&x.item===m.item);return !n||n.count<m.count;}))break;}
  refreshMats();
  busy=false;
  if(after>before){showResult(`+${after} oldu!`,`${name} · +${before} → +${after}`,'ok');await playFx('success');}
  else if(after<before){showResult(`Başarısız: +${before} → +${after}`,name,'bad');await playFx('fail_1');}
  else if(!seen){showResult('Item okunamadı','çantada yerini değiştirmiş olabilir','bad');}
  else{showResult(`Değişmedi: +${before}`,'başarısız ya da malzeme eksik','bad');await playFx('fail_1');}
  autoFill();renderInv();renderAlchemy(); // chosen materials stay; only an emptied role slot is refilled
};

/* white stats of an item as label -> text, to say what an attribute stone changed */
function whiteStats(it){
  const L=(it&&it.live)||{},o={},f=v=>v==null?null:(+v%1?(+v).toFixed(1):String(v));
  if(L.phyAtk)o['Fiz. saldırı']=L.phyAtk.join(' ~ ');if(L.magAtk)o['Büyü saldırısı']=L.magAtk.join(' ~ ');
  for(const [k,n] of [['hitRate','İsabet'],['critical','Kritik'],['phyDef','Fiz. savunma'],['magDef','Büyü savunması'],['parry','Parry'],['blockRatio','Blok oranı'],['phyAbsorb','Fiz. emilim']])if(L[k]!=null)o[n]=f(L[k]);
  return o;
}
/* stone: compare the item's magic options (blue) and white stats before/after and say exactly what changed */
async function stoneGo(){
  const st=mats[0];if(!sel||!st)return;
  busy=true;renderAlchemy();
  const w0=whiteStats(sel);
  const slot=sel.slot,item=sel.item,name=sel.name,before=new Map((sel.magic||[]).map(m=>[m.id,m]));
  const fxP=playFx('prepare',2);
  const r=await jpost('/action',{action:'stone',itemSlot:slot,stoneSlot:st.slot}).catch(e=>({ok:false,error:e.message}));
  if(!r.ok){busy=false;renderAlchemy();toast(r.error||'gönderilemedi',1);return;}
  await fxP;
  let it=null;const key=a=>JSON.stringify((a||[]).map(m=>[m.id,m.value]));const k0=key(sel.magic);
  // done when the stone stack went down (success or failure both use the stone)
  for(let i=0;i<10;i++){await sleep(600);await loadInv(true);it=inv.find(x=>x.slot===slot&&x.item===item);
    const s=inv.find(x=>x.slot===st.slot&&x.item===st.item);if(!s||s.count<st.count)break;}
  if(it&&key(it.magic)===k0&&JSON.stringify(whiteStats(it))===JSON.stringify(w0)){await sleep(700);await loadInv(true);it=inv.find(x=>x.slot===slot&&x.item===item);}
  refreshMats();
  busy=false;
  const changes=[];let up=false;
  for(const m of (it&&it.magic)||[]){const b=before.get(m.id);
    if(!b){changes.push(m.text+' eklendi');up=true;}
    else if(b.value!==m.value){changes.push(`${m.text} (önce ${b.value})`);if(m.value>b.value)up=true;}}
  for(const [id,b] of before)if(!((it&&it.magic)||[]).some(m=>m.id===id))changes.push(b.text+' gitti');
  // attribute stones change the white stats instead
  const w1=whiteStats(it);
  for(const k in w1)if(w0[k]!=null&&w1[k]!==w0[k]){changes.push(`${k} ${w0[k]} → ${w1[k]}`);const a=parseFloat(w0[k]),b=parseFloat(w1[k]);if(b>a)up=true;}
  if(changes.length&&up){showResult(changes.join(', '),name,'ok');await playFx('success');}
  else if(changes.length){showResult(changes.join(', '),name,'bad');await playFx('fail_1');}
  else{showResult('Başarısız — özellik değişmedi',name,'bad');await playFx('fail_1');}
  renderInv();renderAlchemy(); // the stone stays while its stack lasts
}

/* ---------- chat ---------- */
/* Lines come from the game's own chat window, drawn in the game's own color, as the game shows them. */
/* Two views: the whole chat (channel boxes) and a private conversation with one character (only lines to/from
   that name). Tapping a PM line - or the sender of a general/global/party line - opens the conversation; the name
   button next to the input lists everyone you whisper with (unread counts) to switch. History lives on the PC
   until that game client is closed. */
let chatErr=null,chatSent=[],pmPartner=null,pmListOpen=false;
let lastRead={};try{lastRead=JSON.parse(localStorage.getItem('sro_pmread')||'{}');}catch(e){}
const rk=n=>pid+'|'+n;
function chatFilter(){return new Set($$('#ctabs input').filter(i=>i.checked).map(i=>i.dataset.ch));}
function pmThreads(){
  const m=new Map();
  for(const l of chatLines){if(l.channel!=='pm')continue;const n=l.from||l.to;if(!n)continue;
    const t=m.get(n)||{name:n,last:0,unread:0};t.last=Math.max(t.last,l.seq);if(l.from&&l.seq>(lastRead[rk(n)]||0)&&n!==pmPartner)t.unread++;m.set(n,t);}
  for(const s of chatSent)if(s.Channel==='pm'&&s.To&&!m.has(s.To))m.set(s.To,{name:s.To,last:0,unread:0});
  return [...m.values()].sort((a,b)=>b.last-a.last);
}
function markRead(){if(!pmPartner)return;const mx=Math.max(0,...chatLines.filter(l=>l.channel==='pm'&&(l.from===pmPartner||l.to===pmPartner)).map(l=>l.seq));
  lastRead[rk(pmPartner)]=mx;try{localStorage.setItem('sro_pmread',JSON.stringify(lastRead));}catch(e){}}
function openPm(name){pmPartner=name;pmListOpen=false;markRead();renderChat();$('#msg').focus();}
function closePm(){pmPartner=null;pmListOpen=false;renderChat();}
function renderChat(){
  const box=$('#chat'),atEnd=box.scrollTop+box.clientHeight>=box.scrollHeight-8,threads=pmThreads();
  const unreadAll=threads.reduce((s,t)=>s+t.unread,0);
  $('#pmUnread').innerHTML=unreadAll?`<span class="badge">${unreadAll}</span>`:'';
  const inPm=!!pmPartner;
  $('#pmHead').classList.toggle('hidden',!inPm);$('#ctabs').classList.toggle('hidden',inPm);
  $('#pmBack').classList.toggle('hidden',!inPm);$('#pmWho').classList.toggle('hidden',!inPm);
  $('#chSel').classList.toggle('hidden',inPm);$('#pmto').classList.toggle('hidden',inPm||$('#chSel').value!=='pm');
  let h='';
  if(inPm){
    $('#pmTitle').textContent=pmPartner;
    const others=threads.filter(t=>t.name!==pmPartner).reduce((s,t)=>s+t.unread,0);
    $('#pmWho').innerHTML=esc(pmPartner)+' ▾'+(others?`<span class="badge">${others}</span>`:'');
    $('#msg').placeholder=pmPartner+' kişisine fısıltı…';
    const conv=chatLines.filter(l=>l.channel==='pm'&&(l.from===pmPartner||l.to===pmPartner));
    for(const l of conv)h+=`<div class="l" style="color:${l.color}"><span class="t">${l.time||''}</span>${l.from?esc(l.from):'Ben'}: ${esc(l.text)}</div>`;
    // what this app sent that the game's window doesn't show (yet) as a "(TO)" line
    for(const s of chatSent)if(s.Channel==='pm'&&s.To===pmPartner&&!conv.some(l=>l.to===pmPartner&&l.text===s.Text))
      h+=`<div class="l c-pm"><span class="t">${new Date(s.Time).toLocaleTimeString('tr-TR',{hour:'2-digit',minute:'2-digit'})}</span>Ben: ${esc(s.Text)}</div>`;
    if(!h)h=`<div class="l c-sys">${esc(pmPartner)} ile henüz mesaj yok.</div>`;
    markRead();
  }else{
    $('#msg').placeholder='Mesaj…';
    const f=chatFilter();
    if(chatErr){h+=`<div class="l c-sys">${esc(chatErr)} — sadece buradan gönderdiklerin:</div>`;
      for(const s of chatSent)h+=`<div class="l c-${s.Channel}">${s.Channel==='pm'?esc(s.To)+'(TO):':'Ben:'}${esc(s.Text)}</div>`;}
    for(const l of chatLines){
      const ch=(l.channel==='other'||l.channel==='global')?'all':l.channel;
      if(!f.has(ch))continue;
      const who=l.channel==='pm'?(l.from||l.to):(l.channel!=='system'?l.from:null);
      h+=`<div class="l"${who?` data-who="${esc(who)}"`:''} style="color:${l.color}"><span class="t">${l.time||''}</span>${esc(l.raw).replace(/\\n/g,'<br>')}</div>`;
    }
    if(!h)h='<div class="l c-sys">Henüz mesaj yok.</div>';
  }
  box.innerHTML=h;if(atEnd||inPm)box.scrollTop=box.scrollHeight;
  for(const d of $$('#chat .l[data-who]'))d.onclick=()=>openPm(d.dataset.who);
  // the list of everyone you whisper with
  $('#pmList').classList.toggle('hidden',!(inPm&&pmListOpen));
  if(inPm&&pmListOpen)$('#pmList').innerHTML=threads.length?threads.map(t=>`<div data-n="${esc(t.name)}" class="${t.name===pmPartner?'on':''}"><span>${esc(t.name)}</span>${t.unread?`<span class="badge">${t.unread}</span>`:''}</div>`).join(''):'<div class="mut">Başka fısıltı yok</div>';
  for(const d of $$('#pmList [data-n]'))d.onclick=()=>openPm(d.dataset.n);
}
$('#pmBack').onclick=closePm;
$('#pmWho').onclick=()=>{pmListOpen=!pmListOpen;renderChat();};
let chatKey='';
async function loadChat(){try{const asked=pid,r=await jget('/chat?'+Q());if(asked!==pid||(r.pid&&pid&&r.pid!==pid))return;chatErr=r.error||null;chatSent=r.sent||[];
  const k=(r.lines||[]).length+'|'+((r.lines||[]).slice(-1)[0]||{}).seq+'|'+chatErr+'|'+chatSent.length;if(k===chatKey)return;chatKey=k;
  chatLines=r.lines||[];renderChat();}catch(e){}}
for(const i of $$('#ctabs input'))i.onchange=renderChat;
$('#chSel').onchange=()=>$('#pmto').classList.toggle('hidden',$('#chSel').value!=='pm');
async function say(){
  const ch=pmPartner?'pm':$('#chSel').value,m=$('#msg').value.trim();if(!m)return;
  const body=ch==='pm'?{action:'pm',to:pmPartner||$('#pmto').value.trim(),message:m}:{action:'chat',channel:ch,message:m};
  if(ch==='pm'&&!body.to)return toast('Kime yazacağını gir',1);
  const r=await jpost('/action',body);
  if(r.ok){$('#msg').value='';setTimeout(loadChat,700);}else toast(r.error||'gönderilemedi',1);
}
$('#sayBtn').onclick=say;$('#msg').onkeydown=e=>{if(e.key==='Enter')say();};
$('#loadInv').onclick=()=>loadInv();

/* ---------- nearby players: PM / party / exchange (packets captured live, see opcodes.json) ---------- */
let players=[],plSel=null,exWho=null,exItems=[],stallItems=Array(10).fill(null),stallState='';
async function act(body,okText){
  const r=await jpost('/action',body).catch(e=>({ok:false,error:e.message}));
  r.ok?toast(okText):toast(r.error||'gönderilemedi',1);return r;
}
/* game textures for the social windows (party, target window, stall, exchange) */
function skinSocial(){
  const pb=A('interface/party/pt_button.ddj'),pf=A('interface/party/pt_button_focus.ddj'),pp=A('interface/party/pt_button_press.ddj');
  for(const b of $$('.ptbtn')){b.style.backgroundImage=`url(${pb})`;b.onpointerenter=()=>b.style.backgroundImage=`url(${pf})`;
    b.onpointerleave=()=>b.style.backgroundImage=`url(${pb})`;b.onpointerdown=()=>b.style.backgroundImage=`url(${pp})`;b.onpointerup=()=>b.style.backgroundImage=`url(${pf})`;}
  $('.ptybar').style.backgroundImage=`url(${A('interface/party/pt_msg.ddj')})`;
  $('#tgt').style.backgroundImage=`url(${A('interface/targetwindow/tw_type1.ddj')})`;
  $('.tgtgem').style.backgroundImage=`url(${A('interface/targetwindow/tw_gem_player.ddj')})`;
  $('#stIcon').style.backgroundImage=`url(${A('interface/stall/stl_wnd_titleicon.ddj')})`;
}

/* nearby players: pt_slot rows; the chosen one is shown in the game's target window */
async function loadPlayers(){
  $('#plmeta').textContent='taranıyor…';
  try{const asked=pid,r=await jget('/players?'+Q());if(asked!==pid)return;
    players=r.players||[];const ns=players.filter(p=>p.stall).length;
    $('#plmeta').textContent=r.error?r.error:(players.length+' oyuncu yakında'+(ns?' · '+ns+' açık stall':''));
    if(plSel&&!players.some(p=>p.uid===plSel))plSel=null;renderPlayers();renderStalls();}
  catch(e){$('#plmeta').textContent='okunamadı';}
}
$('#plStallOnly').onchange=()=>renderPlayers();
function renderPlayers(){
  const bg=A('interface/party/pt_slot.ddj'),gem=A('interface/targetwindow/tw_gem_player.ddj');
  const only=$('#plStallOnly').checked,shown=only?players.filter(p=>p.stall):players;
  $('#plist').innerHTML=shown.length?shown.map(p=>`<div class="plrow${plSel===p.uid?' on':''}" data-uid="${p.uid}" style="background-image:url(${bg})">
    <span class="gem" style="background-image:url(${gem})"></span><span class="nmw"><span class="nm">${esc(p.name)}</span>${p.stall?`<span class="st" title="${esc(p.stall)}">🛒 ${esc(p.stall)}</span>`:''}</span>
    <span class="ds">${p.dist} m</span>${p.stall?`<button class="btn sm stbtn" data-stall="${p.uid}">Stall'ı aç</button>`:''}</div>`).join('')
    :`<span class="mut">${only?'Yakında açık stall yok.':'Yakında oyuncu yok.'}</span>`;
  for(const r of $$('#plist .plrow'))r.onclick=()=>{const u=+r.dataset.uid;plSel=plSel===u?null:u;renderPlayers();};
  for(const b of $$('#plist [data-stall]'))b.onclick=e=>{e.stopPropagation();const p=players.find(x=>x.uid===+b.dataset.stall);if(p)openStallOf(p);};
  const p=players.find(x=>x.uid===plSel);
  $('#tgtWrap').classList.toggle('hidden',!p);
  if(p){$('#tgtName').textContent=p.name;$('#tgtSub').textContent=p.dist+' m uzakta';}
}
const target=()=>players.find(x=>x.uid===plSel);
$('#tgPm').onclick=()=>{const p=target();if(!p)return;openPm(p.name);document.querySelector('#chat').scrollIntoView({block:'center',behavior:'smooth'});};
$('#tgParty').onclick=()=>{const p=target();if(p)act({action:'party',uid:p.uid,type:+$('#ptype').value},p.name+' partiye davet edildi');};
$('#tgEx').onclick=async()=>{const p=target();if(!p)return;const r=await act({action:'exchange',uid:p.uid},p.name+' kişisine exchange isteği gitti');
  if(r.ok){exWho=p.name;exItems=[];$('#exState').textContent='istek gönderildi';renderEx();}};
$('#plLoad').onclick=loadPlayers;

/* another player's stall: open it from the target window, list what the game's stall window shows, buy one slot */
let svView=null,svWho=null,svOpening=0;
async function openStallOf(p){const r=await act({action:'stallView',uid:p.uid},p.name+' stall\'ı açılıyor');
  if(r.ok){svWho=p.name;svOpening=Date.now();$('#svWho').textContent=p.name;$('#svState').textContent='açılıyor…';svView=null;renderStalls();
    // the game opens its window when the server answers; read it a few times until the items are there
    for(const ms of [600,1200,2000,3000])setTimeout(loadSv,ms);}}
/* every stall around you: from the same player scan, nearest first, "name  [stall title]" */
function renderStalls(){
  const st=players.filter(p=>p.stall).sort((a,b)=>a.dist-b.dist);
  $('#sxMeta').textContent=st.length?st.length+' açık stall':'Çevrede açık stall yok';
  $('#sxList').innerHTML=st.map(p=>`<div class="sxrow${svWho===p.name?' on':''}"><span class="sxt" title="${esc(p.name+'  '+p.stall)}"><b>${esc(p.name)}</b><i>${esc(p.stall)}</i></span>
    <span class="ds">${p.dist} m</span><button class="btn sm" data-sx="${p.uid}">Aç</button></div>`).join('');
  for(const b of $$('#sxList [data-sx]'))b.onclick=()=>{const p=players.find(x=>x.uid===+b.dataset.sx);if(p)openStallOf(p);};
}
$('#sxLoad').onclick=loadPlayers;
$('#tgStall').onclick=()=>{const p=target();if(p)openStallOf(p);};
function renderSv(){
  if(!svView||!svView.open){$('#svState').textContent='Açık stall yok';$('#svList').innerHTML='';return;}
  $('#svState').textContent=svView.items.length+' ürün';
  $('#svList').innerHTML=svView.items.length?svView.items.map((s,i)=>`<div class="svrow">${cellHtml(s.item).replace('%DATA%',` data-i="${i}"`)}
    <div class="svtxt"><b>${esc(nameOf(s.item))}</b><br><span class="mut">${s.count} adet · ${fmt(s.price)} gold</span></div>
    <button class="btn sm" data-buy="${i}">Satın al</button></div>`).join(''):'<div class="mut">Stall boş</div>';
  for(const c of $$('#svList [data-i]'))c.onclick=()=>openTip(svView.items[+c.dataset.i].item,'ex');
  for(const b of $$('#svList [data-buy]'))b.onclick=async()=>{const s=svView.items[+b.dataset.buy];
    if(!confirm(`${nameOf(s.item)} ×${s.count} — ${fmt(s.price)} gold. Satın alınsın mı?`))return;
    const r=await act({action:'stallBuy',slot:s.slot,price:s.price},nameOf(s.item)+' satın alındı');if(r.ok){setTimeout(loadSv,800);setTimeout(()=>loadInv(true),1200);}};
}
async function loadSv(){
  try{const asked=pid,r=await jget('/stallview?'+Q());if(asked!==pid)return;
    const key=JSON.stringify(r.open?r.items.map(s=>[s.slot,s.item.item,s.count,s.price]):0);
    if(svView&&svView.key===key)return;svView={...r,key};
    // right after "Aç" the game window may not be there yet: keep the seller's name for a few seconds
    if(!r.open&&Date.now()-svOpening>5000)svWho=null;$('#svWho').textContent=svWho||'—';
    if(!r.open&&Date.now()-svOpening<=5000){$('#svState').textContent='açılıyor…';return;}
    renderSv();renderStalls();}catch(e){}
}
$('#svLeave').onclick=async()=>{const r=await act({action:'stallLeave'},'Stall\'dan çıkıldı');if(r.ok)setTimeout(loadSv,600);};
setInterval(()=>{if(token&&!document.hidden)loadSv();},2500);

/* notifications: poll /events (all characters), show new ones as toast + list, beep/vibrate, system notification
   when the browser allows it. Kinds can be switched off; choices are kept on this device. */
let nfLast=-1,nfItems=[];
const nfOn=k=>{try{return localStorage.getItem('nf_'+k)!=='0';}catch(e){return true;}};
for(const c of $$('[data-nf]')){c.checked=nfOn(c.dataset.nf);c.onchange=()=>{try{localStorage.setItem('nf_'+c.dataset.nf,c.checked?'1':'0');}catch(e){}renderNf();};}
try{$('#nfSound').checked=localStorage.getItem('nf_sound')!=='0';}catch(e){}
$('#nfSound').onchange=()=>{try{localStorage.setItem('nf_sound',$('#nfSound').checked?'1':'0');}catch(e){}};
$('#nfClear').onclick=()=>{nfItems=[];renderNf();};
function renderNf(){
  const shown=nfItems.filter(e=>nfOn(e.kind));
  $('#nfMeta').textContent=shown.length?shown.length+' bildirim':'Bildirim yok';
  if(typeof tbEvent==='function')try{tbEvent();}catch(e){}
  $('#nfList').innerHTML=shown.slice().reverse().map(e=>`<div class="nfrow ${e.kind}"><span class="t">${esc(e.time)}</span><b>${esc(e.char)}</b> · ${esc(trEvent(e.text))}</div>`).join('');
}
let nfAudio=null;
function nfBeep(){
  if(!$('#nfSound').checked)return;
  try{navigator.vibrate&&navigator.vibrate([200,100,200]);}catch(e){}
  try{nfAudio=nfAudio||new (window.AudioContext||window.webkitAudioContext)();const o=nfAudio.createOscillator(),g=nfAudio.createGain();
    o.frequency.value=880;g.gain.value=.08;o.connect(g);g.connect(nfAudio.destination);o.start();o.stop(nfAudio.currentTime+.18);}catch(e){}
}
async function loadNf(){
  try{const r=await jget('/events?since='+Math.max(nfLast,0));
    if(nfLast<0){nfLast=r.last;nfItems=r.events.slice(-50);renderNf();return;}   // first load: show history, no alert
    nfLast=r.last;const fresh=r.events.filter(e=>nfOn(e.kind));if(!r.events.length)return;
    nfItems=nfItems.concat(r.events).slice(-100);renderNf();
    if(!fresh.length)return;
    const e=fresh[fresh.length-1];toast(e.char+': '+trEvent(e.text));nfBeep();
    try{if(window.Notification&&Notification.permission==='granted')for(const x of fresh)new Notification('SroRemote — '+x.char,{body:trEvent(x.text),tag:'sro'+x.seq});}catch(err){}
  }catch(e){}
}
/* ---------- 7. all characters at a glance ---------- */
const leftTxt=ms=>{const m=Math.floor(ms/60000),d=Math.floor(m/1440),h=Math.floor(m%1440/60);return d?d+' gün '+h+' sa':h?h+' sa '+(m%60)+' dk':m+' dk';};
const mins=m=>m==null?'—':m<60?Math.round(m)+' dk':Math.floor(m/60)+' sa '+Math.round(m%60)+' dk';
const short=n=>{n=Number(n||0);const a=Math.abs(n);return a>=1e9?(n/1e9).toFixed(2)+'B':a>=1e6?(n/1e6).toFixed(1)+'M':a>=1e3?(n/1e3).toFixed(1)+'K':String(Math.round(n));};
async function loadOverview(){
  try{const r=await jget('/overview');const l=r.clients||[];
    $('#ovList').innerHTML=l.length?l.map(c=>!c.inGame?`<div class="ovrow off" data-pid="${c.pid}"><span class="n">(oyunda değil)</span><span class="r">pid ${c.pid}</span></div>`
      :`<div class="ovrow${c.pid===pid?' sel':''}" data-pid="${c.pid}">
        <span class="n">${esc(c.name)} <span class="mut">Lv.${c.level} · %${c.expPercent??'—'}</span></span><span class="r">${fmt(c.gold)} gold</span>
        <span class="s">HP ${fmt(c.hp)}/${fmt(c.hpMax)} · MP ${fmt(c.mp)}/${fmt(c.mpMax)}${c.bag?` · Çanta ${c.bag.used}/${c.bag.total} · HP pot ${fmt(c.bag.hpPots)} · MP pot ${fmt(c.bag.mpPots)}`:''}</span>
        <span class="s">${c.session?`EXP/sa ${short(c.session.expPerHour)} · Gold/sa ${short(c.session.goldPerHour)} · Level ${mins(c.session.nextLevelMinutes)}`:'oturum başlıyor…'}${c.stall?` · 🛒 ${esc(c.stall)}`:''}</span>
        ${c.timed&&c.timed.length?`<span class="s">⏳ ${c.timed.map(t=>esc(t.name)+': '+(t.leftMs==null?'—':leftTxt(t.leftMs))).join(' · ')}</span>`:''}
        ${c.lastEvent?`<span class="e">${esc(c.lastEvent.time)} ${esc(trEvent(c.lastEvent.text))}</span>`:''}</div>`).join(''):'<span class="mut">Açık oyun yok.</span>';
    for(const d of $$('#ovList .ovrow'))d.onclick=()=>choose(+d.dataset.pid);
    tbUpdate(l.find(c=>c.pid===pid));
  }catch(e){}
}
setInterval(()=>{if(token&&!document.hidden)loadOverview();},4000);

/* ---------- PC: approve devices that ask to connect ---------- */
let trustCur=null;
async function pollTrust(){
  if(!isLocal)return;
  try{const l=await (await fetch(api+'/pair/pending')).json();
    if(!l.length){if(trustCur){trustCur=null;$('#trustDlg').classList.add('hidden');}return;}
    const p=l[l.length-1];if(trustCur===p.id)return;trustCur=p.id;
    $('#trustInfo').innerHTML=`<b style="color:#fff">${esc(p.name)}</b><br><span class="mut">${esc(p.ip)} · ${esc(p.time)}</span>`;
    $('#trustDlg').classList.remove('hidden');try{nfBeep();}catch(e){}
  }catch(e){}
}
async function answerTrust(trust){if(!trustCur)return;const id=trustCur;
  await fetch(api+'/pair/answer',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({id,trust})});
  trustCur=null;$('#trustDlg').classList.add('hidden');toast(trust?'Cihaza güvenildi':'Cihaz reddedildi');if(token)loadDevices();}
$('#trustYes').onclick=()=>answerTrust(true);$('#trustNo').onclick=()=>answerTrust(false);
if(isLocal)setInterval(pollTrust,2000);

/* ---------- devices and PIN ---------- */
async function loadDevices(){
  try{const r=await jget('/devices');
    $('#pinState').textContent='Bağlantı şifresi: '+(r.pin?'var':'yok (telefon bağlanamaz)');
    $('#dvList').innerHTML=r.devices.map(d=>`<div class="osrow"><span>${esc(d.name)} <span class="mut">· ${esc(d.pairedAt)}${d.current?' · bu cihaz':''}</span></span>
      <button class="btn sm" data-dv="${esc(d.id)}" data-cur="${d.current?1:0}">Kaldır</button></div>`).join('')||'<span class="mut">—</span>';
    for(const b of $$('#dvList [data-dv]'))b.onclick=async()=>{
      const cur=b.dataset.cur==='1';if(!confirm(cur?'Bu cihazın eşleşmesi kaldırılsın mı? Tekrar kod girmen gerekecek.':'Bu cihazın eşleşmesi kaldırılsın mı?'))return;
      const j=await jpost('/devices/remove',{id:b.dataset.dv});if(j.ok){toast('Cihaz kaldırıldı');if(cur)logout();else loadDevices();}else toast('Kaldırılamadı',1);};
  }catch(e){}
}
$('#pinSave').onclick=async()=>{
  const j=await jpost('/pin',{current:$('#pinCur').value.trim(),pin:$('#pinNew').value.trim()});
  if(j.ok){toast(j.pin?'Şifre kaydedildi':'Şifre kaldırıldı');$('#pinCur').value='';$('#pinNew').value='';loadDevices();}else toast(j.error||'kaydedilemedi',1);};
setTimeout(()=>{if(token)loadDevices();},1500);

/* ---------- 4. session of the selected character ---------- */
async function loadSession(){
  if(!pid)return;
  try{const s=await jget('/session?'+Q());
    if(!s.started){$('#ssMeta').textContent='Oturum başlıyor…';$('#ssGrid').innerHTML='';return;}
    $('#ssMeta').textContent=mins(s.minutes)+' · Lv '+s.startLevel+(s.levelsGained?' → '+s.level:'');
    const cell=(k,v)=>`<div><span>${k}</span><b>${v}</b></div>`;
    $('#ssGrid').innerHTML=cell('EXP / saat',short(s.expPerHour))+cell('Kazanılan EXP',short(s.expGained))
      +cell('Gold / saat',short(s.goldPerHour))+cell('Gold değişimi',(s.goldChange>=0?'+':'')+fmt(s.goldChange))
      +cell('Sonraki level',mins(s.nextLevelMinutes))+cell('Level ilerleme','%'+(s.levelPercent??'—'))
      +cell('Kazanılan SP',fmt(s.spGained))+cell('Kazanılan level',s.levelsGained);
  }catch(e){}
}
$('#ssReset').onclick=async()=>{await jpost('/session/reset?'+Q());toast('Oturum sıfırlandı');loadSession();};
setInterval(()=>{if(token&&!document.hidden)loadSession();},5000);

/* ---------- 8. own stall: listed + sales ---------- */
async function loadOwnStall(){
  if(!pid)return;
  try{const r=await jget('/ownstall?'+Q());if(r.error)return;
    $('#osState').textContent=r.open?'Açık: '+(r.title||''):'Stall kapalı';
    $('#osToday').textContent=fmt(r.todayGold);$('#osTotal').textContent=r.totalGold?'(toplam '+fmt(r.totalGold)+' gold)':'';
    $('#osListed').innerHTML=r.listed.length?r.listed.map(l=>`<div class="osrow"><span>${l.stallSlot+1}. ${esc(l.name)} ×${l.count}</span><span>${fmt(l.price)}</span></div>`).join(''):'<span class="mut">—</span>';
    $('#osSales').innerHTML=r.sales.length?r.sales.map(s=>`<div class="osrow"><span>${esc(s.time)} ${esc(s.items)}</span><span style="color:#ffd65a">+${fmt(s.gold)}</span></div>`).join(''):'<span class="mut">Henüz satış yok</span>';
  }catch(e){}
}
setInterval(()=>{if(token&&!document.hidden)loadOwnStall();},6000);

/* ---------- 1. price book ---------- */
let mkTimer=null;
async function loadMarket(){
  try{const r=await jget('/market?'+Q()+'&q='+encodeURIComponent($('#mkQ').value.trim()));
    $('#mkMeta').textContent=r.count?r.items.length+' item · '+r.count+' kayıt (oyunda açtığın stall\'lar)':'Henüz kayıt yok: oyunda bir stall aç, ürünleri buraya kaydedilir.';
    $('#mkList').innerHTML=r.items.map(it=>`<div class="mkitem"><div class="h">${it.icon?`<img src="${A(it.icon)}" alt="">`:''}${esc(it.name)}</div>
      <div class="o">${it.offers.map((o,i)=>`<span${i===0?' class="best"':''}>${esc(o.seller)} · ${esc(o.seen)}</span><span>×${o.count}</span><span${i===0?' class="best"':''}>${fmt(o.price)}${o.count>1?` <small>(1 adet ≈ ${fmt(o.unit)})</small>`:''}</span>`).join('')}</div></div>`).join('');
  }catch(e){}
}
$('#mkQ').oninput=()=>{clearTimeout(mkTimer);mkTimer=setTimeout(loadMarket,300);};
$('#mkClear').onclick=async()=>{if(!confirm('Fiyat defteri silinsin mi?'))return;await jpost('/market/clear');loadMarket();};
setInterval(()=>{if(token&&!document.hidden)loadMarket();},10000);

/* ---------- 2./5. feature settings (keywords, bag, pots) ---------- */
async function loadFeatures(){
  try{const s=await jget('/features');
    $('#fsKeywords').value=(s.Keywords||s.keywords||[]).join(', ');
    const ch=s.KeywordChannels||s.keywordChannels||[];for(const c of $$('[data-kc]'))c.checked=ch.includes(c.dataset.kc);
    $('#fsBag').value=s.BagPercent??s.bagPercent;$('#fsHp').value=s.HpPots??s.hpPots;$('#fsMp').value=s.MpPots??s.mpPots;
    $('#fsStuck').value=s.StuckMinutes??s.stuckMinutes??5;$('#fsDrop').value=(s.DropKeywords||s.dropKeywords||[]).join(', ');
  }catch(e){}
}
$('#fsSave').onclick=async()=>{
  const b={keywords:$('#fsKeywords').value.split(',').map(x=>x.trim()).filter(Boolean),keywordChannels:$$('[data-kc]').filter(c=>c.checked).map(c=>c.dataset.kc),
    bagPercent:+$('#fsBag').value||0,hpPots:+$('#fsHp').value||0,mpPots:+$('#fsMp').value||0,
    stuckMinutes:+$('#fsStuck').value||0,dropKeywords:$('#fsDrop').value.split(',').map(x=>x.trim()).filter(Boolean)};
  await jpost('/features',b);toast('Ayarlar kaydedildi');loadFeatures();};
setTimeout(()=>{if(token){loadFeatures();loadOverview();loadSession();loadOwnStall();loadMarket();}},1200);

/* ---------- 1./2. tabs and layout (per device, localStorage) ---------- */
const LY_TABS=[['genel','Genel'],['kasilma','Kasılma'],['alchemy','Alchemy'],['envanter','Envanter'],['sosyal','Sosyal'],['ticaret','Ticaret'],['ayarlar','Ayarlar'],['hepsi','Hepsi']];
const LY_TAB_OF={'Karakterler':'genel','Tüm Karakterler (özet)':'genel','Karakter':'genel','Bildirimler':'genel','Karakter Bilgisi':'genel',
  'Oturum (kasılma)':'kasilma','Grafikler':'kasilma','Drop & Ölüm':'kasilma','Harita':'kasilma',
  'Envanter':['envanter','alchemy'],'Alchemy (+)':'alchemy','Sohbet':'sosyal','Çevredeki Oyuncular':'sosyal','Parti':'sosyal',
  'Exchange':'ticaret','Stall':'ticaret',"Stall'ım (satışlar)":'ticaret','Pazar (fiyat defteri)':'ticaret','Stall (alışveriş)':'ticaret',
  'Cihazlar ve Güvenlik':'ayarlar','Düzen':'ayarlar'};
const lyWins=()=>$$('#app > .win, #app > .lyblock');
// a window may sit in several tabs (Envanter: Envanter and Alchemy)
const lyTabs=t=>{const v=LY_TAB_OF[t]||'genel';return Array.isArray(v)?v:[v];};
const lyLoad=()=>{try{return JSON.parse(localStorage.getItem('sro_layout')||'{}');}catch(e){return {};}};
const lySave=o=>{try{localStorage.setItem('sro_layout',JSON.stringify(o));}catch(e){}};
let lyDefault=null;
function lyApply(){
  const o=lyLoad(),app=$('#app');if(!lyDefault)lyDefault=lyWins().map(w=>w.dataset.title);
  const order=(o.order||[]).filter(t=>lyDefault.includes(t)).concat(lyDefault.filter(t=>!(o.order||[]).includes(t)));
  const byT=new Map(lyWins().map(w=>[w.dataset.title,w]));
  for(const t of order){const w=byT.get(t);if(w)app.appendChild(w);}
  const hidden=new Set(o.hidden||[]),tab=o.tab||'genel';
  for(const w of lyWins()){const t=w.dataset.title;w.classList.toggle('userhide',hidden.has(t)&&t!=='Düzen');
    w.classList.toggle('tabhide',tab!=='hepsi'&&!lyTabs(t).includes(tab));}
  $('#tabbar').innerHTML=LY_TABS.map(([k,n])=>`<button data-tab="${k}" class="btn sm${k===tab?' on':''}">${n}</button>`).join('');
  requestAnimationFrame(()=>{try{fit();}catch(e){}});
  for(const b of $$('#tabbar [data-tab]'))b.onclick=()=>{const x=lyLoad();x.tab=b.dataset.tab;lySave(x);lyApply();window.scrollTo({top:0});
    if(b.dataset.tab==='kasilma'||b.dataset.tab==='hepsi'){loadCharts();loadDrops();}if(typeof renderMap==='function')setTimeout(renderMap,50);};
  lyRenderList(order,hidden);
}
function lyRenderList(order,hidden){
  $('#lyList').innerHTML=order.filter(t=>t!=='Düzen').map((t,i)=>`<div class="lyrow"><label><input type="checkbox" data-ly="${esc(t)}"${hidden.has(t)?'':' checked'}> ${esc(t)}</label>
    <span class="mut">${esc(lyTabs(t).map(k=>(LY_TABS.find(x=>x[0]===k)||['',''])[1]).join(', '))}</span><button class="btn sm" data-up="${i}">▲</button><button class="btn sm" data-dn="${i}">▼</button></div>`).join('');
  const list=order.filter(t=>t!=='Düzen');
  for(const c of $$('#lyList [data-ly]'))c.onchange=()=>{const o=lyLoad(),h=new Set(o.hidden||[]);c.checked?h.delete(c.dataset.ly):h.add(c.dataset.ly);o.hidden=[...h];lySave(o);lyApply();};
  const move=(i,d)=>{const j=i+d;if(j<0||j>=list.length)return;[list[i],list[j]]=[list[j],list[i]];const o=lyLoad();o.order=list.concat(['Düzen']);lySave(o);lyApply();};
  for(const b of $$('#lyList [data-up]'))b.onclick=()=>move(+b.dataset.up,-1);
  for(const b of $$('#lyList [data-dn]'))b.onclick=()=>move(+b.dataset.dn,1);
}
$('#lyReset').onclick=()=>{const o=lyLoad();lySave({tab:o.tab});lyApply();toast('Düzen sıfırlandı');};
lyApply();

/* ---------- 3. summary strip (selected character) ---------- */
function tbUpdate(c){
  if(!c||!c.inGame){$('#tbName').textContent='—';return;}
  $('#tbName').textContent=c.name+' Lv.'+c.level;
  $('#tbZone').textContent=(c.zone||'')+(c.stuck?' · ⚠ EXP yok '+Math.round(c.noExpMinutes)+' dk':'');
  $('#tbGold').textContent=short(c.gold)+' gold';
  $('#tbHp').style.width=(c.hpMax?Math.min(100,c.hp*100/c.hpMax):0)+'%';
  $('#tbMp').style.width=(c.mpMax?Math.min(100,c.mp*100/c.mpMax):0)+'%';
  $('#tbRate').textContent=c.session?('EXP/sa '+short(c.session.expPerHour)):'';
}
function tbEvent(){const e=(nfItems||[]).filter(x=>nfOn(x.kind)).slice(-1)[0];$('#tbEvent').textContent=e?`${e.time} ${e.char}: ${trEvent(e.text)}`:'';}

/* ---------- 4. charts (inline SVG, one series and one axis per chart, crosshair + tooltip) ---------- */
let chMin=+(localStorage.getItem('sro_chmin')||180),chData=[];
for(const b of $$('[data-ch]'))b.onclick=()=>{chMin=+b.dataset.ch;try{localStorage.setItem('sro_chmin',chMin);}catch(e){}renderCharts();};
async function loadCharts(){if(!pid||!token)return;try{const r=await jget('/history?'+Q());chData=r.samples||[];renderCharts();}catch(e){}}
function renderCharts(){
  const from=Date.now()-chMin*60000,d=chData.filter(s=>s.t>=from);
  for(const b of $$('[data-ch]'))b.style.outline=+b.dataset.ch===chMin?'1px solid #e8c25a':'';
  if(d.length<2){$('#chMeta').textContent='Veri toplanıyor (30 sn\'de bir nokta)…';$('#chBox').innerHTML='';return;}
  $('#chMeta').textContent=d.length+' nokta · '+new Date(d[0].t).toLocaleTimeString('tr-TR',{hour:'2-digit',minute:'2-digit'})+' → şimdi';
  const base=d[0].exp;
  const series=[['Kazanılan EXP',s=>s.exp-base,'#e8c25a'],['Gold',s=>s.gold,'#e8c25a'],['HP pot',s=>s.hp,'#e8c25a'],['MP pot',s=>s.mp,'#e8c25a']];
  $('#chBox').innerHTML=series.map((x,i)=>`<div class="chart" style="position:relative" data-ci="${i}"><div class="ct"><span>${x[0]}</span><b id="chV${i}"></b></div><svg viewBox="0 0 300 90" preserveAspectRatio="none"></svg><div class="tip hidden"></div></div>`).join('');
  series.forEach(([name,f,color],i)=>{
    const box=$(`[data-ci="${i}"]`),svg=box.querySelector('svg'),tip=box.querySelector('.tip');
    const pts=d.map(s=>({t:s.t,v:f(s)})).filter(p=>p.v>=0||i<2);
    if(pts.length<2){svg.innerHTML='';$('#chV'+i).textContent='—';return;}
    let lo=Math.min(...pts.map(p=>p.v)),hi=Math.max(...pts.map(p=>p.v));if(hi===lo){hi+=1;lo=Math.max(0,lo-1);}
    const t0=pts[0].t,t1=pts[pts.length-1].t,X=t=>4+(t-t0)/(Math.max(1,t1-t0))*292,Y=v=>82-(v-lo)/(hi-lo)*72;
    const path=pts.map((p,k)=>(k?'L':'M')+X(p.t).toFixed(1)+' '+Y(p.v).toFixed(1)).join(' ');
    // recessive grid: min / max lines with their values
    svg.innerHTML=`<line x1="0" y1="${Y(hi)}" x2="300" y2="${Y(hi)}" stroke="#3a2f1c" stroke-width="1"/><line x1="0" y1="${Y(lo)}" x2="300" y2="${Y(lo)}" stroke="#3a2f1c" stroke-width="1"/>
      <text x="298" y="${Y(hi)-2}" text-anchor="end" font-size="9" fill="#9c927a">${short(hi)}</text><text x="298" y="${Y(lo)-2}" text-anchor="end" font-size="9" fill="#9c927a">${short(lo)}</text>
      <path d="${path}" fill="none" stroke="${color}" stroke-width="2" stroke-linejoin="round" vector-effect="non-scaling-stroke"/>
      <line class="cx" x1="0" y1="8" x2="0" y2="84" stroke="#9c927a" stroke-width="1" visibility="hidden" vector-effect="non-scaling-stroke"/>
      <circle class="cd" r="3" fill="${color}" stroke="#0b0b0b" stroke-width="2" visibility="hidden"/>`;
    const last=pts[pts.length-1];$('#chV'+i).textContent=fmt(last.v);
    const cx=svg.querySelector('.cx'),cd=svg.querySelector('.cd');
    const hover=e=>{const r=svg.getBoundingClientRect(),x=(e.clientX-r.left)/r.width*300;
      let best=pts[0];for(const p of pts)if(Math.abs(X(p.t)-x)<Math.abs(X(best.t)-x))best=p;
      cx.setAttribute('x1',X(best.t));cx.setAttribute('x2',X(best.t));cx.setAttribute('visibility','visible');
      cd.setAttribute('cx',X(best.t));cd.setAttribute('cy',Y(best.v));cd.setAttribute('visibility','visible');
      tip.classList.remove('hidden');tip.style.left=(X(best.t)/300*r.width)+'px';tip.style.top=(Y(best.v)/90*r.height)+'px';
      tip.textContent=new Date(best.t).toLocaleTimeString('tr-TR',{hour:'2-digit',minute:'2-digit'})+' · '+fmt(best.v);};
    svg.onpointermove=hover;svg.onpointerdown=hover;
    svg.onpointerleave=()=>{cx.setAttribute('visibility','hidden');cd.setAttribute('visibility','hidden');tip.classList.add('hidden');};
  });
}
setInterval(()=>{if(token&&!document.hidden&&!$('[data-title="Grafikler"]').classList.contains('tabhide'))loadCharts();},30000);

/* ---------- 8./11. drops and deaths ---------- */
let dtDeaths=[];
async function loadDrops(){
  if(!pid||!token)return;
  try{const v=$('#drValuable').checked?'&valuable=1':'',r=await jget('/drops?'+Q()+v);
    $('#drHour').innerHTML=(r.lastHour||[]).length?r.lastHour.map(x=>`<div class="osrow"><span>${esc(x.name)}</span><span>×${fmt(x.count)}</span></div>`).join(''):'<span class="mut">—</span>';
    $('#drList').innerHTML=(r.drops||[]).slice(0,80).map(x=>`<div class="osrow"><span class="${x.valuable?'drv':''}">${esc(x.time)} ${x.valuable?'★ ':''}${esc(x.name)} ×${x.count}</span><span class="mut">${x.inTown?'kasaba':esc(x.zone||'')}</span></div>`).join('')||'<span class="mut">Henüz kayıt yok</span>';
    const dt=await jget('/deaths?'+Q());dtDeaths=dt.deaths||[];
    $('#dtCount').textContent=dtDeaths.length?'('+dtDeaths.length+')':'';
    $('#dtList').innerHTML=dtDeaths.slice(0,50).map(x=>`<div class="osrow"><span>☠ ${esc(x.time)}</span><span class="mut">${esc(x.zone||'bölge '+x.region)}</span></div>`).join('')||'<span class="mut">Ölüm yok</span>';
    if(typeof mapS!=='undefined'){mapS.deaths=dtDeaths;if(typeof renderMap==='function')renderMap();}
  }catch(e){}
}
$('#drValuable').onchange=loadDrops;
$('#dtMap').onclick=()=>{const x=lyLoad();if(x.tab!=='hepsi'&&x.tab!==(LY_TAB_OF['Harita']||'genel')){x.tab=LY_TAB_OF['Harita']||'genel';lySave(x);lyApply();}
  if(dtDeaths.length&&typeof mapS!=='undefined'){mapS.follow=false;mapS.cx=dtDeaths[0].x;mapS.cz=dtDeaths[0].z;renderMap();}
  document.querySelector('#mapWin').scrollIntoView({behavior:'smooth',block:'center'});};
setInterval(()=>{if(token&&!document.hidden)loadDrops();},20000);
setTimeout(()=>{if(token){loadDrops();loadCharts();}},2000);

// system notifications need a permission; ask once on the first tap (browsers only allow it on localhost/https)
document.addEventListener('click',()=>{try{if(window.Notification&&Notification.permission==='default')Notification.requestPermission();}catch(e){}},{once:true});
setInterval(()=>{if(token)loadNf();},3000);
// the player scan is instant on the 20MB client (world-object map), so keep the stall list fresh
setInterval(()=>{if(token&&!document.hidden)loadPlayers();},10000);
setTimeout(()=>{if(token)loadPlayers();},1500);

/* exchange: what you put in, on the game's slot style */
let exView=null;
function exCells(list,sel){
  let h='';for(let i=0;i<12;i++){const it=list[i];h+=it?cellHtml(it).replace('%DATA%',` data-i="${i}"`):'<div class="cell"></div>';}
  $(sel).innerHTML=h;
  for(const c of $$(sel+' [data-i]'))c.onclick=()=>openTip(list[+c.dataset.i],'ex');
}
function renderEx(){
  $('#exWho').textContent=exWho||'—';
  if(exView&&!exView.open)$('#exState').textContent='Exchange penceresi kapalı';
  else if(exView&&exView.open&&$('#exState').textContent==='Exchange penceresi kapalı')$('#exState').textContent='açık';
  // what the game's exchange window holds (both sides); before the first read, what we put in ourselves
  const mine=exView?exView.mine:exItems,theirs=exView?exView.theirs:[];
  exCells(mine,'#exGrid');exCells(theirs,'#exTheirGrid');
  if(exView){$('#exMyGold').textContent=fmt(exView.myGold)+(exView.myLocked?' · onayladın':'');
    $('#exTheirGold').textContent=fmt(exView.theirGold)+(exView.theirLocked?' · karşı taraf onayladı':'');}
}
async function loadEx(){
  try{const asked=pid,r=await jget('/exchange?'+Q());if(asked!==pid||!r.found)return;
    const key=JSON.stringify([r.mine.map(i=>[i.item,i.count]),r.theirs.map(i=>[i.item,i.count]),r.myGold,r.theirGold,r.myLocked,r.theirLocked,r.open]);
    if(exView&&exView.key===key)return;exView={...r,key};renderEx();}catch(e){}
}
setInterval(()=>{if(token&&!document.hidden)loadEx();},2500);
/* A whole stack goes in as it is; for part of a stack the stack is split first (the exchange takes whole slots). */
async function exPut(it,count){
  let slot=it.slot,item=it;
  if(count<it.count){const ns=await splitStack(it,count);if(!ns)return;slot=ns;item=inv.find(i=>i.slot===ns)||{...it,slot:ns,count};}
  const r=await act({action:'exchangeItem',slot},nameOf(item)+(count>1?' ×'+count:'')+' exchange\'e kondu');
  if(r.ok){exItems.push(item);renderEx();}
}
$('#exItem').onclick=()=>openPicker({title:'Exchange\'e koyulacak item',ok:()=>true,onPick:it=>{
  if(exItems.some(x=>x.slot===it.slot))return toast('Bu item zaten kondu',1);
  if(it.kind!=='Equipment'&&it.count>1)askCount(it,{title:'Kaç tane verilsin?',ok:'Exchange\'e koy',def:it.count},n=>exPut(it,n));
  else exPut(it,1);}});
$('#exGold').onclick=async()=>{const g=Math.floor(+$('#exGoldIn').value||0);if(g<0)return;
  const r=await act({action:'exchangeGold',amount:g},fmt(g)+' gold exchange\'e kondu');if(r.ok)$('#exMyGold').textContent=fmt(g);};
$('#exCancel').onclick=async()=>{const r=await act({action:'exchangeCancel'},'Exchange iptal edildi');
  if(r.ok){exItems=[];exWho=null;$('#exMyGold').textContent='0';$('#exState').textContent='iptal edildi';renderEx();}};
$('#exLock').onclick=async()=>{const r=await act({action:'exchangeConfirm'},'Exchange onaylandı');if(r.ok)$('#exState').textContent='onaylandı — karşı tarafı bekle, sonra Son onay';};
$('#exOk').onclick=async()=>{const r=await act({action:'exchangeApprove'},'Exchange son onay verildi');if(r.ok){$('#exState').textContent='tamamlandı';setTimeout(()=>{exItems=[];renderEx();loadInv(true);},1500);}};

/* ---------- stall: 10 slots like the game (stl_slot_02) ---------- */
function renderStall(){
  const bg=A('interface/stall/stl_slot_02.ddj');let h='';
  for(let i=0;i<10;i++){const s=stallItems[i];
    h+=s?`<div class="stslot" data-i="${i}" style="background-image:url(${bg})"><img src="${A(s.it.icon)}" alt="">${s.count>1?`<span class="cnt">${s.count}</span>`:''}<span class="sn">${esc(nameOf(s.it))}</span><span class="sp2">${fmt(s.price)} gold</span></div>`
      :`<div class="stslot empty" data-i="${i}" style="background-image:url(${bg})"><span class="sn">Boş slot ${i+1}</span><span class="sp2"></span></div>`;}
  $('#stGrid').innerHTML=h;$('#stState').textContent=stallState;
  for(const d of $$('#stGrid .stslot'))d.onclick=()=>{const i=+d.dataset.i;
    if(stallItems[i]){toast(nameOf(stallItems[i].it)+' · '+fmt(stallItems[i].price)+' gold');return;}
    openPicker({title:'Stall slot '+(i+1)+' için item',ok:()=>true,onPick:it=>askStallPrice(i,it)});};
}
/* Stall: choose how many of the stack to sell (the stall packet carries a count) and the price. */
function askStallPrice(i,it){
  const stack=it.kind!=='Equipment'&&it.count>1;
  askCount(it,{title:stack?'Kaç tanesi satılsın?':'Adet',ok:'Stall\'a koy',max:stack?it.count:1,def:1,
    extra:`<div class="ln"><span>Fiyat (gold)</span><span><input id="spPrice" type="number" min="1" placeholder="örn. 1000000"></span></div>
      <div class="ln mut" id="spMarket" style="font-size:11px;cursor:pointer">Piyasa: bakılıyor…</div>`,
    check:()=>{if(+$('#spPrice').value>0)return true;toast('Fiyat gir',1);return false;}},
    async count=>{const price=Math.floor(+$('#spPrice').value);
      const r=await act({action:'stallItem',slot:it.slot,stallSlot:i,count,price},nameOf(it)+' ×'+count+' stall\'a kondu ('+fmt(price)+' gold)');
      if(r.ok){stallItems[i]={it,count,price};renderStall();}});
  // 14. market price from the price book (stalls opened in the game); a tap fills unit price x chosen count
  jget('/market/item?'+Q()+'&id='+it.item).then(m=>{const el=$('#spMarket');if(!el)return;
    if(!m.offers||!m.offers.length){el.textContent='Piyasa: fiyat defterinde kayıt yok';return;}
    const b=m.offers[0];
    el.innerHTML=`Piyasa en düşük: <b style="color:#7dff8a">${fmt(b.price)}</b> ×${b.count} (1 adet ≈ ${fmt(b.unit)}) · ${esc(b.seller)} · ${esc(b.seen)}`+
      (m.offers.length>1?` <span class="mut">(+${m.offers.length-1} teklif)</span>`:'')+'<br><span class="mut">Dokun: adet başı fiyatla doldur</span>';
    el.onclick=()=>{const n=Math.max(1,+($('#qN')?.value||1));$('#spPrice').value=Math.max(1,Math.round(b.unit*n));};
  }).catch(()=>{const el=$('#spMarket');if(el)el.textContent='Piyasa: okunamadı';});
}
$('#stOpen').onclick=async()=>{const r=await act({action:'stallOpen',title:$('#stTitle').value.trim()||($('#cname').textContent+"'s stall."),message:$('#stMsg').value.trim()},'Stall açıldı');
  if(r.ok){stallState='Stall açık (henüz pasif) — item koy, sonra Aktifleştir';renderStall();}};
$('#stActive').onclick=async()=>{const r=await act({action:'stallActive',open:true},'Stall aktif');if(r.ok){stallState='Stall aktif — satışta';renderStall();}};
$('#stPause').onclick=async()=>{const r=await act({action:'stallActive',open:false},'Stall durduruldu');if(r.ok){stallState='Stall durduruldu';renderStall();}};
$('#stClose').onclick=async()=>{const r=await act({action:'stallClose'},'Stall kapatıldı');if(r.ok){stallItems=Array(10).fill(null);stallState='Stall kapalı';renderStall();loadInv(true);}};

/* ---------- party (members from the client's party list; frames = the game's quick-party textures) ---------- */
let party=null,qSel=null;
// characterdata model -> face picture in interface\character (13 models per race/gender, same order; ASSUMED mapping)
function faceOf(model){
  const r=[[1907,'ch_man'],[1920,'ch_woman'],[14875,'eu_man'],[14888,'eu_woman']];
  for(const [b,n] of r)if(model>=b&&model<b+13)return `interface/character/char_${n}${model-b+1}.ddj`;
  return 'interface/party/pt_no_face.ddj';
}
const ptTypeVal=()=>($('#ptExp').checked?1:0)|($('#ptItem').checked?2:0)|($('#ptInv').checked?4:0);
for(const id of ['#ptExp','#ptItem','#ptInv'])$(id).onchange=()=>{$('#ptype').value=ptTypeVal();};
$('#ptype').value=ptTypeVal();
async function loadParty(){
  try{const asked=pid,r=await jget('/party?'+Q());if(asked!==pid||r.error)return;party=r;renderParty();}catch(e){}
}
function renderParty(){
  const p=party;if(!p)return;
  // waiting invite / exchange request
  const rq=p.incoming;$('#reqBar').classList.toggle('hidden',!rq);
  if(rq)$('#reqText').textContent=rq.kind===7?`${rq.name} sana exchange isteği gönderdi`:rq.kind===6?`${rq.name} seni partiye davet ediyor`:`${rq.name}: istek bekliyor`;
  $('#ptyInfo').textContent=p.inParty?`Exp: ${p.expShare?'paylaşımlı':'serbest'} · Item: ${p.itemShare?'paylaşımlı':'serbest'} · Davet: ${p.anyoneInvites?'herkes':'sadece lider'}${p.iAmLeader?' · Lider sensin':''}`:'Partide değilsin. Çevredeki Oyuncular\'dan davet et ya da aşağıdan ilan aç.';
  const bg=A('interface/quickparty/qpt_window.ddj'),hp=A('interface/quickparty/qpt_hp.ddj'),mp=A('interface/quickparty/qpt_mp.ddj'),flag=A('interface/party/pt_flag.ddj');
  let h='';
  for(let i=0;i<8;i++){const m=p.members[i];
    if(!m){h+=`<div class="qm empty" style="background-image:url(${bg})"><div class="face" style="background-image:url(${A('interface/party/pt_no_face.ddj')})"></div><div class="nm" style="color:#777">Boş</div></div>`;continue;}
    const face=m.near?A(faceOf(m.model)):A('interface/quickparty/qpt_face_faraway.ddj');
    h+=`<div class="qm${qSel===m.id?' on':''}" data-id="${m.id}" style="background-image:url(${bg})">
      <div class="face" style="background-image:url(${face})" title="${m.near?'yakında':'uzakta'}"></div>${m.leader?`<div class="flag" style="background-image:url(${flag})" title="Parti lideri"></div>`:''}
      <div class="nm">${esc(m.name)}<span class="lv">Lv ${m.level}</span></div>
      <div class="bar"><i style="width:${Math.max(0,Math.min(10,m.hp))*10}%;background-image:url(${hp})"></i></div>
      <div class="bar"><i style="width:${Math.max(0,Math.min(10,m.mp))*10}%;background-image:url(${mp})"></i></div>
      ${m.self?'<span class="ds">sen</span>':`<span class="ds">${m.dist} m</span>`}</div>`;}
  $('#qList').innerHTML=h;
  for(const d of $$('#qList [data-id]'))d.onclick=()=>{const id=+d.dataset.id;qSel=qSel===id?null:id;renderParty();};
  const m=p.members.find(x=>x.id===qSel);$('#qActs').classList.toggle('hidden',!m);
  if(m){$('#qName').textContent=m.name;
    $('#qPm').style.display=m.self?'none':'';$('#qEx').style.display=m.self?'none':'';
    $('#qKick').style.display=(p.iAmLeader&&!m.self)?'':'none';}
  // party matching entry
  const mt=p.match;
  $('#pmState').textContent=mt?`Açık: "${mt.title}" · Lv ${mt.minLevel}-${mt.maxLevel}${mt.matchId?' · no '+mt.matchId:''}${mt.autoAccept?' · otomatik kabul':''}`:'Açık ilan yok';
  if(mt&&document.activeElement!==$('#pmAuto'))$('#pmAuto').checked=mt.autoAccept;
  $('#pmReqs').innerHTML=mt&&mt.pending.length?mt.pending.map(r=>`<div class="pmreq"><span><b>${esc(r.name)}</b> Lv ${r.level} partine katılmak istiyor</span>
      <button class="ptbtn" data-yes="${r.requestId}" data-j="${r.joinerId}">Kabul</button><button class="ptbtn" data-no="${r.requestId}" data-j="${r.joinerId}">Reddet</button></div>`).join(''):'';
  $('#pmLog').innerHTML=mt&&mt.log.length?mt.log.map(esc).join('<br>'):'';
  skinSocial();
  for(const b of $$('#pmReqs [data-yes],#pmReqs [data-no]'))b.onclick=async()=>{const yes=!!b.dataset.yes;
    await act({action:'matchAnswer',requestId:+(b.dataset.yes||b.dataset.no),joinerId:+b.dataset.j,accept:yes},yes?'İstek kabul edildi':'İstek reddedildi');loadParty();};
}
$('#qPm').onclick=()=>{const m=party&&party.members.find(x=>x.id===qSel);if(!m)return;openPm(m.name);document.querySelector('#chat').scrollIntoView({block:'center',behavior:'smooth'});};
$('#qEx').onclick=async()=>{const m=party&&party.members.find(x=>x.id===qSel);if(!m)return;
  // exchange needs the member's world id: look them up among the players around you
  let uid=0;try{const r=await jget('/players?'+Q());const pl=(r.players||[]).find(x=>x.name===m.name);uid=pl?pl.uid:0;}catch(e){}
  if(!uid)return toast(m.name+' yakında değil, exchange için yanına git',1);
  const r=await act({action:'exchange',uid},m.name+' kişisine exchange isteği gitti');if(r.ok){exWho=m.name;exItems=[];renderEx();}};
$('#qKick').onclick=async()=>{const m=party&&party.members.find(x=>x.id===qSel);if(!m)return;
  if(!confirm(m.name+' partiden atılsın mı?'))return;await act({action:'partyKick',memberId:m.id},m.name+' partiden atıldı');qSel=null;setTimeout(loadParty,800);};
$('#plLeave').onclick=async()=>{await act({action:'partyLeave'},'Partiden ayrıldın');setTimeout(loadParty,800);};
$('#plAccept').onclick=async()=>{await act({action:'accept'},'İstek kabul edildi');setTimeout(loadParty,800);};
$('#plDecline').onclick=async()=>{await act({action:'decline'},'İstek reddedildi');setTimeout(loadParty,800);};
$('#pmCreate').onclick=async()=>{
  const min=Math.max(1,Math.min(140,+$('#pmMin').value||1)),max=Math.max(min,Math.min(140,+$('#pmMax').value||140));
  const title=$('#pmTitle').value.trim()||($('#cname').textContent+' partisi');
  $('#pmState').textContent='ilan açılıyor…';
  await act({action:'matchCreate',title,type:ptTypeVal(),purpose:+$('#pmPurpose').value,minLevel:min,maxLevel:max,autoAccept:$('#pmAuto').checked},'Parti ilanı açıldı');
  setTimeout(loadParty,1500);};
$('#pmDelete').onclick=async()=>{await act({action:'matchDelete'},'Parti ilanı kapatıldı');setTimeout(loadParty,800);};
$('#pmAuto').onchange=()=>{if(party&&party.match)act({action:'matchAuto',on:$('#pmAuto').checked},$('#pmAuto').checked?'Otomatik kabul açık':'Otomatik kabul kapalı');};
setInterval(()=>{if(token&&!document.hidden)loadParty();},3000);

/* ---------- character info ---------- */
let ci=null,ciAt=0;
const dur=ms=>{if(ms==null)return'';const s=Math.floor(ms/1000),d=Math.floor(s/86400),h=Math.floor(s%86400/3600),m=Math.floor(s%3600/60),x=s%60;
  return d?`${d}g ${h}s`:h?`${h}s ${m}dk`:m?`${m}dk ${String(x).padStart(2,'0')}sn`:`${x}sn`;};
async function loadInfo(){
  if(!token||document.hidden)return;
  try{const asked=pid,r=await jget('/charinfo?'+Q());if(asked!==pid||r.error)return;ci=r;ciAt=Date.now();renderInfo();}catch(e){}
}
function renderInfo(){
  const c=ci;if(!c)return;
  const pct=c.expPercent??0;$('#ciExpBar').style.width=Math.min(100,pct)+'%';
  $('#ciExpTxt').textContent=c.expPercent==null?`EXP ${fmt(c.exp)}`:`EXP %${pct.toFixed(2)}  (${fmt(c.exp)} / ${fmt(c.expNeed)})`;
  $('#ciSpBar').style.width=Math.min(100,(c.spExp||0)/4)+'%';$('#ciSpTxt').textContent=`SP EXP ${c.spExp||0} / 400`;
  const s=c.stats||{},row=(k,v)=>`<div><span>${k}</span><b>${v??'—'}</b></div>`;
  $('#ciStats').innerHTML=[
    row('Seviye',c.level),row('SP',fmt(c.sp)),
    row('STR',s.str),row('INT',s.int),
    row('Stat puanı',c.statPoints),row('Gold',fmt(c.gold)),
    row('Fiziksel saldırı',s.phyAtk?`${s.phyAtk[0]} ~ ${s.phyAtk[1]}`:null),row('Büyü saldırısı',s.magAtk?`${s.magAtk[0]} ~ ${s.magAtk[1]}`:null),
    row('Fiziksel savunma',s.phyDef),row('Büyü savunması',s.magDef),
    row('İsabet',s.hitRate),row('Kaçınma (parry)',s.parry),
    row('Max HP',fmt(s.maxHp)),row('Max MP',fmt(s.maxMp)),
  ].join('');
  const el=Date.now()-ciAt;
  $('#ciBuffs').innerHTML=(c.buffs||[]).length?c.buffs.map((b,i)=>{
    const left=b.leftMs==null?null:Math.max(0,b.leftMs-el);
    const t=left!=null?`kalan ${dur(left)}`:b.durationMs?`süre ${dur(b.durationMs)}`:b.kind===5?'item etkisi':'';
    return `<div class="buff">${b.icon?`<img src="${A(b.icon)}" alt="">`:'<span style="width:26px"></span>'}<div class="bn"><div>${esc(b.name)}</div><div class="bt">${t}</div></div>`+
      (b.cancellable?`<button class="btn sm" data-bi="${i}">Kapat</button>`:'')+'</div>';}).join(''):'<span class="mut">Buff yok</span>';
  for(const btn of $$('#ciBuffs [data-bi]'))btn.onclick=async()=>{const b=c.buffs[+btn.dataset.bi];
    if(!confirm(b.name+' buff\'ı kapatılsın mı?'+(b.durationMs>86400000?' (uzun süreli bir buff, geri gelmez)':'')))return;
    await act({action:'buffCancel',skillId:b.id},b.name+' kapatıldı');setTimeout(loadInfo,700);};
}
setInterval(loadInfo,3000);
setInterval(()=>{if(ci&&ci.buffs&&ci.buffs.some(b=>b.leftMs!=null))renderInfo();},1000);

/* ---------- map ---------- */
// World units: region index * 1920 + local position (server/memory units). One region = one 256 px minimap tile.
const RU=1920;
const mapS={zoom:1,cx:null,cz:null,follow:true,data:null,target:null,pid:null,imgs:new Map(),drag:null};
const mapK=()=>256*mapS.zoom/RU;   // px per unit
function mapToScreen(x,z){const v=$('#mapV'),k=mapK();return [v.clientWidth/2+(x-mapS.cx)*k, v.clientHeight/2-(z-mapS.cz)*k];}
function mapToWorld(sx,sy){const v=$('#mapV'),k=mapK();return [mapS.cx+(sx-v.clientWidth/2)/k, mapS.cz-(sy-v.clientHeight/2)/k];}
const gameXY=(x,z)=>[Math.round((Math.floor(x/RU)-135)*192+(x%RU)/10),Math.round((Math.floor(z/RU)-92)*192+(z%RU)/10)];
function renderMap(){
  const v=$('#mapV'),d=mapS.data;if(!v||mapS.cx===null)return;
  const W=v.clientWidth,H=v.clientHeight,k=mapK(),ts=256*mapS.zoom;
  // tiles in view (+1 margin), reusing <img> elements so panning does not flicker
  const x0=Math.floor((mapS.cx-W/2/k)/RU)-1,x1=Math.floor((mapS.cx+W/2/k)/RU)+1,z0=Math.floor((mapS.cz-H/2/k)/RU)-1,z1=Math.floor((mapS.cz+H/2/k)/RU)+1;
  const want=new Set(),box=$('#mapTiles');
  for(let rx=Math.max(0,x0);rx<=Math.min(255,x1);rx++)for(let ry=Math.max(0,z0);ry<=Math.min(127,z1);ry++){
    const key=rx+'x'+ry;want.add(key);let im=mapS.imgs.get(key);
    if(!im){im=new Image();im.onerror=()=>{im.style.visibility='hidden';};im.src=api+'/maptile?x='+rx+'&y='+ry+(pid?'&pid='+pid:'');box.appendChild(im);mapS.imgs.set(key,im);}
    const [sx,sy]=mapToScreen(rx*RU,(ry+1)*RU);
    im.style.left=Math.round(sx)+'px';im.style.top=Math.round(sy)+'px';im.style.width=im.style.height=Math.ceil(ts)+1+'px';}
  for(const [key,im] of mapS.imgs)if(!want.has(key)){im.remove();mapS.imgs.delete(key);}
  // markers
  let h='';
  const inView=(sx,sy)=>sx>=0&&sy>=0&&sx<=W&&sy<=H;
  if(mapS.target){const [sx,sy]=mapToScreen(mapS.target.x,mapS.target.z);
    if(inView(sx,sy))h+=`<div class="mk tg" style="left:${sx}px;top:${sy}px;background-image:url(${A('interface/minimap/mm_sign_location.ddj')})"></div>`;}
  if(d&&!d.dungeon)for(const m of d.party||[]){
    if(m.dungeon)continue;
    let [sx,sy]=mapToScreen(m.x,m.z);const edge=!inView(sx,sy);
    // off-screen members stay on the map's edge, in their direction
    if(edge){sx=Math.max(8,Math.min(W-8,sx));sy=Math.max(8,Math.min(H-8,sy));}
    h+=`<div class="mk pt${edge?' edge':''}" style="left:${sx}px;top:${sy}px;background-image:url(${A('interface/minimap/mm_sign_party.ddj')})"></div>`+
       `<div class="lbl pt" style="left:${sx}px;top:${sy}px" title="${m.live?'canlı':'son bilinen konum'}">${esc(m.name)}${m.leader?' ★':''}</div>`;}
  if(d&&!d.dungeon){
    // NPCs (static positions from the game's npcpos table), store NPCs in gold
    for(const n of d.npcs||[]){const [sx,sy]=mapToScreen(n.x,n.z);if(!inView(sx,sy))continue;
      h+=`<div class="mk npc" style="left:${sx}px;top:${sy}px;background-image:url(${A('interface/minimap/mm_sign_npc.ddj')})"></div>`+
        (mapS.zoom>=1.4?`<div class="lbl npc${n.shop?' shop':''}" style="left:${sx}px;top:${sy}px">${esc(n.name)}</div>`:'');}
    for(const o of d.players||[]){const [sx,sy]=mapToScreen(o.x,o.z);if(!inView(sx,sy))continue;
      h+=`<div class="mk op" style="left:${sx}px;top:${sy}px;background-image:url(${A('interface/minimap/mm_sign_otherplayer.ddj')})"></div>`+
        (mapS.zoom>=1?`<div class="lbl op" style="left:${sx}px;top:${sy}px">${esc(o.name)}</div>`:'');}
  }
  // 11. where this character died (newest 50)
  for(const dd of (mapS.deaths||[]).slice(0,50)){const [sx,sy]=mapToScreen(dd.x,dd.z);if(!inView(sx,sy))continue;
    h+=`<div class="mkd" style="left:${sx}px;top:${sy}px" title="${esc(dd.time+' '+(dd.zone||''))}">✖</div>`;}
  if(d&&!d.dungeon){const [sx,sy]=mapToScreen(d.x,d.z);
    // the arrow texture points east; heading (radians): south 0, east pi/2, north pi, west 3pi/2
    const rot=(Math.PI-(d.angle||0))*180/Math.PI-90;
    if(inView(sx,sy))h+=`<div class="mk me" style="left:${sx}px;top:${sy}px;transform:translate(-50%,-50%) rotate(${rot.toFixed(1)}deg);background-image:url(${A('interface/minimap/mm_sign_character.ddj')})"></div><div class="lbl me" style="left:${sx}px;top:${sy}px">${esc(d.name)}</div>`;}
  $('#mapMarks').innerHTML=h;
}
async function loadMap(){
  if(!token||document.hidden)return;
  try{const asked=pid,d=await jget('/map?'+Q());if(asked!==pid)return;
    if(mapS.pid!==pid){mapS.pid=pid;mapS.follow=true;mapS.target=null;for(const im of mapS.imgs.values())im.remove();mapS.imgs.clear();}
    const msg=$('#mapMsg');
    if(d.error){msg.textContent='Karakter okunamadı: '+d.error;msg.classList.remove('hidden');mapS.data=null;return;}
    mapS.data=d;
    if(d.dungeon){msg.textContent='Zindandasın: bu bölgenin dünya haritası yok, haritadan yürüme kapalı.';msg.classList.remove('hidden');}
    else msg.classList.add('hidden');
    if(mapS.follow||mapS.cx===null){mapS.cx=d.x;mapS.cz=d.z;}
    // target reached (or the character stopped elsewhere: blocked) -> drop the marker after a while
    if(mapS.target){const t=mapS.target,dist=Math.hypot(t.x-d.x,t.z-d.z);
      if(dist<15)mapS.target=null;
      else if(t.lx===d.x&&t.lz===d.z){if(Date.now()-t.still>4000)mapS.target=null;}
      else{t.lx=d.x;t.lz=d.z;t.still=Date.now();}}
    const [gx,gy]=gameXY(d.x,d.z);
    $('#mapPos').textContent=(d.zone?d.zone+' · ':'')+(d.dungeon?'zindan':`X ${gx} · Y ${gy}`);
    $('#mapInfo').textContent=(d.party&&d.party.length)?`Partide ${d.party.length+1} kişi`:'';
    $('#mapFollow').classList.toggle('dis',mapS.follow);
    renderMap();
  }catch(e){}
}
(function(){
  const v=$('#mapV');
  $('#mapIn').style.backgroundImage=`url(${A('interface/minimap/mm_zoomin.ddj')})`;
  $('#mapOut').style.backgroundImage=`url(${A('interface/minimap/mm_zoomout.ddj')})`;
  const setZoom=z=>{mapS.zoom=Math.max(0.25,Math.min(3,z));renderMap();};
  $('#mapIn').onclick=e=>{e.stopPropagation();setZoom(mapS.zoom*1.5);};
  $('#mapOut').onclick=e=>{e.stopPropagation();setZoom(mapS.zoom/1.5);};
  $('#mapFollow').onclick=()=>{mapS.follow=true;if(mapS.data){mapS.cx=mapS.data.x;mapS.cz=mapS.data.z;}renderMap();$('#mapFollow').classList.add('dis');};
  v.addEventListener('wheel',e=>{e.preventDefault();setZoom(mapS.zoom*(e.deltaY<0?1.25:0.8));},{passive:false});
  v.addEventListener('pointerdown',e=>{if(e.target.closest('.zm')||mapS.cx===null)return;v.setPointerCapture(e.pointerId);mapS.drag={x:e.clientX,y:e.clientY,cx:mapS.cx,cz:mapS.cz,moved:false};});
  v.addEventListener('pointermove',e=>{const g=mapS.drag;if(!g)return;const dx=e.clientX-g.x,dy=e.clientY-g.y;
    if(!g.moved&&Math.hypot(dx,dy)<6)return;g.moved=true;mapS.follow=false;$('#mapFollow').classList.remove('dis');
    const k=mapK();mapS.cx=g.cx-dx/k;mapS.cz=g.cz+dy/k;renderMap();});
  v.addEventListener('pointerup',async e=>{const g=mapS.drag;mapS.drag=null;if(!g||g.moved)return;
    const d=mapS.data;if(!d)return toast('karakter okunamadı',1);if(d.dungeon)return toast('zindanda haritadan yürünemez',1);
    const r=v.getBoundingClientRect(),[x,z]=mapToWorld(e.clientX-r.left,e.clientY-r.top);
    mapS.target={x,z,lx:d.x,lz:d.z,still:Date.now()};renderMap();
    const [gx,gy]=gameXY(x,z);
    const res=await act({action:'walk',x,z},`Yürüyor: X ${gx} · Y ${gy}`);
    if(!res.ok){mapS.target=null;renderMap();}else setTimeout(loadMap,400);});
  v.addEventListener('pointercancel',()=>{mapS.drag=null;});
  window.addEventListener('resize',renderMap);
})();
setInterval(loadMap,1000);

/* ---------- start ---------- */
let started=false;
async function start(){if(started)return;started=true;await loadChars();poll();loadInv();loadChat();renderAlchemy();
  setInterval(poll,3000);setInterval(loadChars,10000);setInterval(loadChat,4000);}
loadSetup();
if(token){show('app');start();}else show('pair');
</script>
</body>
</html>
""";
}
}
