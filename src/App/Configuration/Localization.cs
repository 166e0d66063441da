/*
 * Keeps the interface language as process-wide static state and maps lookup keys to display text
 * from one of two in-memory tables, one per supported language. Callers change the language
 * through SetLanguage or ApplyLanguage. Those normalize the code, store it and raise
 * LanguageChanged so listeners can refresh their text. Translate reads the stored code on every
 * call to pick a table, falling back to the Chinese table and then to the key itself. All keys,
 * values and accepted codes come from Resources2.LocalizedStrings calls evaluated once, when the
 * class is initialized. The file also declares MediaEntry, a plain holder of a name, path and
 * category.
 */
using System;
using System.Collections.Generic;

namespace App.Configuration
{
    /// <summary>
    /// Static, so one language setting is shared by the whole process, and every caller of
    /// Translate or IsEnglish sees a change as soon as ApplyLanguage has stored it.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// These are public codes offered to callers, but ApplyLanguage compares against resource
        /// values rather than these constants. A constant is therefore accepted only if it equals
        /// one of those values at run time.
        /// </summary>
        public const string ChineseLanguageCode = "zh-CN";
        public const string EnglishLanguageCode = "en-US";
        /// <summary>
        /// Initialized from the same resource value that ApplyLanguage falls back to, so the
        /// startup state equals what an unrecognized code would produce. Static field initializers
        /// run in textual order, so this is set before either table below is built.
        /// </summary>
        private static string currentLanguage = Resources2.LocalizedStrings.aX();
        /// <summary>
        /// The setter is private, so outside code can change the language only through
        /// ApplyLanguage, which validates the code and raises LanguageChanged. Writing the backing
        /// field directly from inside the class would skip both steps.
        /// </summary>
        public static string CurrentLanguage { get => currentLanguage; private set => currentLanguage = value; }

        /// <summary>
        /// Holds Chinese display text keyed by lookup key, and is also the fallback table Translate
        /// consults when the English table lacks a key. The index-initializer form assigns through
        /// the indexer, so a repeated key would overwrite the earlier entry instead of throwing.
        /// Several entries reuse the same value call, so distinct keys can render identical text.
        /// Every call here runs once during type initialization; an exception from any of them
        /// surfaces as TypeInitializationException on first use of Localization.
        /// </summary>
        private static readonly Dictionary<string, string> chineseTranslations = new Dictionary<string, string>
        {
            [Resources2.LocalizedStrings.aY()] = Resources2.LocalizedStrings.@in(), [Resources2.LocalizedStrings.ay()] = Resources2.LocalizedStrings.iO(), [Resources2.LocalizedStrings.io()] = Resources2.LocalizedStrings.iP(), [Resources2.LocalizedStrings.aZ()] = Resources2.LocalizedStrings.ip(), [Resources2.LocalizedStrings.az()] = Resources2.LocalizedStrings.iQ(), 
            [Resources2.LocalizedStrings.BA()] = Resources2.LocalizedStrings.iq(), [Resources2.LocalizedStrings.iR()] = Resources2.LocalizedStrings.ir(), [Resources2.LocalizedStrings.Ba()] = Resources2.LocalizedStrings.iS(), [Resources2.LocalizedStrings.@is()] = Resources2.LocalizedStrings.iT(), [Resources2.LocalizedStrings.it()] = Resources2.LocalizedStrings.iU(), 
            [Resources2.LocalizedStrings.iu()] = Resources2.LocalizedStrings.iV(), [Resources2.LocalizedStrings.iv()] = Resources2.LocalizedStrings.iW(), [Resources2.LocalizedStrings.iw()] = Resources2.LocalizedStrings.iX(), [Resources2.LocalizedStrings.ix()] = Resources2.LocalizedStrings.iY(), [Resources2.LocalizedStrings.iy()] = Resources2.LocalizedStrings.bg(),
            [Resources2.LocalizedStrings.iZ()] = Resources2.LocalizedStrings.iz(), [Resources2.LocalizedStrings.JA()] = Resources2.LocalizedStrings.Ja(), [Resources2.LocalizedStrings.JB()] = Resources2.LocalizedStrings.Jb(), [Resources2.LocalizedStrings.JC()] = Resources2.LocalizedStrings.Jc(), [Resources2.LocalizedStrings.JD()] = Resources2.LocalizedStrings.Jd(), 
            [Resources2.LocalizedStrings.JE()] = Resources2.LocalizedStrings.Je(), [Resources2.LocalizedStrings.JF()] = Resources2.LocalizedStrings.Jf(), [Resources2.LocalizedStrings.JG()] = Resources2.LocalizedStrings.Jg(), [Resources2.LocalizedStrings.JH()] = Resources2.LocalizedStrings.Jh(), [Resources2.LocalizedStrings.JI()] = Resources2.LocalizedStrings.Ji(), 
            [Resources2.LocalizedStrings.JJ()] = Resources2.LocalizedStrings.Jj(), [Resources2.LocalizedStrings.JK()] = Resources2.LocalizedStrings.Jk(), [Resources2.LocalizedStrings.JL()] = Resources2.LocalizedStrings.Jl(), [Resources2.LocalizedStrings.JM()] = Resources2.LocalizedStrings.Jm(), [Resources2.LocalizedStrings.JN()] = Resources2.LocalizedStrings.Jn(), 
            [Resources2.LocalizedStrings.JO()] = Resources2.LocalizedStrings.Jo(), [Resources2.LocalizedStrings.JP()] = Resources2.LocalizedStrings.Jp(), [Resources2.LocalizedStrings.JQ()] = Resources2.LocalizedStrings.Jq(), [Resources2.LocalizedStrings.JR()] = Resources2.LocalizedStrings.Jr(), [Resources2.LocalizedStrings.JS()] = Resources2.LocalizedStrings.Js(), 
            [Resources2.LocalizedStrings.JT()] = Resources2.LocalizedStrings.Jt(), [Resources2.LocalizedStrings.JU()] = Resources2.LocalizedStrings.Ju(), [Resources2.LocalizedStrings.JV()] = Resources2.LocalizedStrings.Jv(), [Resources2.LocalizedStrings.JW()] = Resources2.LocalizedStrings.Jw(), [Resources2.LocalizedStrings.JX()] = Resources2.LocalizedStrings.Jx(), 
            [Resources2.LocalizedStrings.JY()] = Resources2.LocalizedStrings.Jg(), [Resources2.LocalizedStrings.Jy()] = Resources2.LocalizedStrings.JZ(), [Resources2.LocalizedStrings.Jz()] = Resources2.LocalizedStrings.jA(), [Resources2.LocalizedStrings.ja()] = Resources2.LocalizedStrings.jB(), [Resources2.LocalizedStrings.jb()] = Resources2.LocalizedStrings.jC(), 
            [Resources2.LocalizedStrings.jc()] = Resources2.LocalizedStrings.jD(), [Resources2.LocalizedStrings.jd()] = Resources2.LocalizedStrings.jE(), [Resources2.LocalizedStrings.je()] = Resources2.LocalizedStrings.jF(), [Resources2.LocalizedStrings.jf()] = Resources2.LocalizedStrings.jG(), [Resources2.LocalizedStrings.jg()] = Resources2.LocalizedStrings.jH(), 
            [Resources2.LocalizedStrings.jh()] = Resources2.LocalizedStrings.jI(), [Resources2.LocalizedStrings.ji()] = Resources2.LocalizedStrings.jJ(), [Resources2.LocalizedStrings.jj()] = Resources2.LocalizedStrings.jK(), [Resources2.LocalizedStrings.jk()] = Resources2.LocalizedStrings.jL(), [Resources2.LocalizedStrings.jl()] = Resources2.LocalizedStrings.ip(),
            [Resources2.LocalizedStrings.jM()] = Resources2.LocalizedStrings.jI(), [Resources2.LocalizedStrings.jm()] = Resources2.LocalizedStrings.jN(), [Resources2.LocalizedStrings.jn()] = Resources2.LocalizedStrings.jO(), [Resources2.LocalizedStrings.jo()] = Resources2.LocalizedStrings.jP(), [Resources2.LocalizedStrings.jp()] = Resources2.LocalizedStrings.jQ(), 
            [Resources2.LocalizedStrings.jq()] = Resources2.LocalizedStrings.iQ(), [Resources2.LocalizedStrings.jR()] = Resources2.LocalizedStrings.jr(), [Resources2.LocalizedStrings.jS()] = Resources2.LocalizedStrings.js(), [Resources2.LocalizedStrings.jT()] = Resources2.LocalizedStrings.jt(), [Resources2.LocalizedStrings.jU()] = Resources2.LocalizedStrings.ju(), 
            [Resources2.LocalizedStrings.jV()] = Resources2.LocalizedStrings.jv(), [Resources2.LocalizedStrings.jW()] = Resources2.LocalizedStrings.jw(), [Resources2.LocalizedStrings.jX()] = Resources2.LocalizedStrings.jx(), [Resources2.LocalizedStrings.jY()] = Resources2.LocalizedStrings.jy(), [Resources2.LocalizedStrings.jZ()] = Resources2.LocalizedStrings.jz(), 
            [Resources2.LocalizedStrings.KA()] = Resources2.LocalizedStrings.Ka(), [Resources2.LocalizedStrings.KB()] = Resources2.LocalizedStrings.Kb(), [Resources2.LocalizedStrings.KC()] = Resources2.LocalizedStrings.Kc(), [Resources2.LocalizedStrings.KD()] = Resources2.LocalizedStrings.Kd(), [Resources2.LocalizedStrings.KE()] = Resources2.LocalizedStrings.Ke(), 
            [Resources2.LocalizedStrings.KF()] = Resources2.LocalizedStrings.Kf(), [Resources2.LocalizedStrings.KG()] = Resources2.LocalizedStrings.Kg(), [Resources2.LocalizedStrings.KH()] = Resources2.LocalizedStrings.iS(), [Resources2.LocalizedStrings.Kh()] = Resources2.LocalizedStrings.KI(), [Resources2.LocalizedStrings.Ki()] = Resources2.LocalizedStrings.KJ(), 
            [Resources2.LocalizedStrings.Kj()] = Resources2.LocalizedStrings.KK(), [Resources2.LocalizedStrings.Kk()] = Resources2.LocalizedStrings.KL(), [Resources2.LocalizedStrings.Kl()] = Resources2.LocalizedStrings.KM(), [Resources2.LocalizedStrings.Km()] = Resources2.LocalizedStrings.KN(), [Resources2.LocalizedStrings.Kn()] = Resources2.LocalizedStrings.KO(), 
            [Resources2.LocalizedStrings.Ko()] = Resources2.LocalizedStrings.KP(), [Resources2.LocalizedStrings.Kp()] = Resources2.LocalizedStrings.KQ(), [Resources2.LocalizedStrings.Kq()] = Resources2.LocalizedStrings.KR(), [Resources2.LocalizedStrings.Kr()] = Resources2.LocalizedStrings.KS(), [Resources2.LocalizedStrings.Ks()] = Resources2.LocalizedStrings.KT(), 
            [Resources2.LocalizedStrings.Kt()] = Resources2.LocalizedStrings.KU(), [Resources2.LocalizedStrings.Ku()] = Resources2.LocalizedStrings.KV(), [Resources2.LocalizedStrings.Kv()] = Resources2.LocalizedStrings.KW(), [Resources2.LocalizedStrings.Kw()] = Resources2.LocalizedStrings.KX(), [Resources2.LocalizedStrings.Kx()] = Resources2.LocalizedStrings.KY(), 
            [Resources2.LocalizedStrings.Ky()] = Resources2.LocalizedStrings.KZ(), [Resources2.LocalizedStrings.Kz()] = Resources2.LocalizedStrings.kA(), [Resources2.LocalizedStrings.ka()] = Resources2.LocalizedStrings.kB(), [Resources2.LocalizedStrings.kb()] = Resources2.LocalizedStrings.kC(), [Resources2.LocalizedStrings.kc()] = Resources2.LocalizedStrings.kD(),
            [Resources2.LocalizedStrings.kd()] = Resources2.LocalizedStrings.kE(), [Resources2.LocalizedStrings.ke()] = Resources2.LocalizedStrings.kF(), [Resources2.LocalizedStrings.kf()] = Resources2.LocalizedStrings.kG(), [Resources2.LocalizedStrings.kg()] = Resources2.LocalizedStrings.kH(), [Resources2.LocalizedStrings.kh()] = Resources2.LocalizedStrings.kI(), 
            [Resources2.LocalizedStrings.ki()] = Resources2.LocalizedStrings.kJ(), [Resources2.LocalizedStrings.kj()] = Resources2.LocalizedStrings.kK(), [Resources2.LocalizedStrings.kk()] = Resources2.LocalizedStrings.kL(), [Resources2.LocalizedStrings.kl()] = Resources2.LocalizedStrings.kM(), [Resources2.LocalizedStrings.km()] = Resources2.LocalizedStrings.kN(), 
            [Resources2.LocalizedStrings.kn()] = Resources2.LocalizedStrings.kO(), [Resources2.LocalizedStrings.ko()] = Resources2.LocalizedStrings.kP(), [Resources2.LocalizedStrings.kp()] = Resources2.LocalizedStrings.kQ(), [Resources2.LocalizedStrings.kq()] = Resources2.LocalizedStrings.kR(), [Resources2.LocalizedStrings.kr()] = Resources2.LocalizedStrings.kS(), 
            [Resources2.LocalizedStrings.ks()] = Resources2.LocalizedStrings.kT(), [Resources2.LocalizedStrings.kt()] = Resources2.LocalizedStrings.kU(), [Resources2.LocalizedStrings.ku()] = Resources2.LocalizedStrings.kV(), [Resources2.LocalizedStrings.kv()] = Resources2.LocalizedStrings.kW(), [Resources2.LocalizedStrings.kw()] = Resources2.LocalizedStrings.kX(), 
            [Resources2.LocalizedStrings.kx()] = Resources2.LocalizedStrings.kY(), [Resources2.LocalizedStrings.ky()] = Resources2.LocalizedStrings.kZ(), [Resources2.LocalizedStrings.kz()] = Resources2.LocalizedStrings.LA(), [Resources2.LocalizedStrings.La()] = Resources2.LocalizedStrings.LB(), [Resources2.LocalizedStrings.Lb()] = Resources2.LocalizedStrings.LC(), 
            [Resources2.LocalizedStrings.Lc()] = Resources2.LocalizedStrings.LD(), [Resources2.LocalizedStrings.Ld()] = Resources2.LocalizedStrings.LE(), [Resources2.LocalizedStrings.Le()] = Resources2.LocalizedStrings.LF(), [Resources2.LocalizedStrings.Lf()] = Resources2.LocalizedStrings.LG(), [Resources2.LocalizedStrings.Lg()] = Resources2.LocalizedStrings.LH(),
            [Resources2.LocalizedStrings.Lh()] = Resources2.LocalizedStrings.LI(), [Resources2.LocalizedStrings.Li()] = Resources2.LocalizedStrings.BU(), [Resources2.LocalizedStrings.LJ()] = Resources2.LocalizedStrings.Lj(), [Resources2.LocalizedStrings.LK()] = Resources2.LocalizedStrings.Lk(), [Resources2.LocalizedStrings.LL()] = Resources2.LocalizedStrings.Ll(), 
            [Resources2.LocalizedStrings.LM()] = Resources2.LocalizedStrings.Lm(), [Resources2.LocalizedStrings.LN()] = Resources2.LocalizedStrings.Ln(), [Resources2.LocalizedStrings.LO()] = Resources2.LocalizedStrings.Lo(), [Resources2.LocalizedStrings.LP()] = Resources2.LocalizedStrings.Lp(), [Resources2.LocalizedStrings.LQ()] = Resources2.LocalizedStrings.Lq(), 
            [Resources2.LocalizedStrings.LR()] = Resources2.LocalizedStrings.Lr(), [Resources2.LocalizedStrings.LS()] = Resources2.LocalizedStrings.Ls(), [Resources2.LocalizedStrings.LT()] = Resources2.LocalizedStrings.Lt(), [Resources2.LocalizedStrings.LU()] = Resources2.LocalizedStrings.Lu(), [Resources2.LocalizedStrings.LV()] = Resources2.LocalizedStrings.Lv(),
            [Resources2.LocalizedStrings.LW()] = Resources2.LocalizedStrings.Lw(), [Resources2.LocalizedStrings.LX()] = Resources2.LocalizedStrings.Lx(), [Resources2.LocalizedStrings.LY()] = Resources2.LocalizedStrings.Ly(), [Resources2.LocalizedStrings.LZ()] = Resources2.LocalizedStrings.Lz()
        };

        /// <summary>
        /// Holds English display text, built from the same key calls in the same order as the
        /// Chinese table. A key added to one table needs a matching entry here, or English lookups
        /// for it fall back to the Chinese text. As in the Chinese table, some keys share a value
        /// call. A few entries use the same value call in both tables, so their text does not
        /// change with the language.
        /// </summary>
        private static readonly Dictionary<string, string> englishTranslations = new Dictionary<string, string>
        {
            [Resources2.LocalizedStrings.aY()] = Resources2.LocalizedStrings.lA(), [Resources2.LocalizedStrings.ay()] = Resources2.LocalizedStrings.la(), [Resources2.LocalizedStrings.io()] = Resources2.LocalizedStrings.lB(), [Resources2.LocalizedStrings.aZ()] = Resources2.LocalizedStrings.lb(), [Resources2.LocalizedStrings.az()] = Resources2.LocalizedStrings.lC(), 
            [Resources2.LocalizedStrings.BA()] = Resources2.LocalizedStrings.lc(), [Resources2.LocalizedStrings.iR()] = Resources2.LocalizedStrings.lD(), [Resources2.LocalizedStrings.Ba()] = Resources2.LocalizedStrings.ld(), [Resources2.LocalizedStrings.@is()] = Resources2.LocalizedStrings.lE(), [Resources2.LocalizedStrings.it()] = Resources2.LocalizedStrings.le(), 
            [Resources2.LocalizedStrings.iu()] = Resources2.LocalizedStrings.lF(), [Resources2.LocalizedStrings.iv()] = Resources2.LocalizedStrings.lf(), [Resources2.LocalizedStrings.iw()] = Resources2.LocalizedStrings.lG(), [Resources2.LocalizedStrings.ix()] = Resources2.LocalizedStrings.lg(), [Resources2.LocalizedStrings.iy()] = Resources2.LocalizedStrings.lH(),
            [Resources2.LocalizedStrings.iZ()] = Resources2.LocalizedStrings.lh(), [Resources2.LocalizedStrings.JA()] = Resources2.LocalizedStrings.lI(), [Resources2.LocalizedStrings.JB()] = Resources2.LocalizedStrings.li(), [Resources2.LocalizedStrings.JC()] = Resources2.LocalizedStrings.lJ(), [Resources2.LocalizedStrings.JD()] = Resources2.LocalizedStrings.lj(), 
            [Resources2.LocalizedStrings.JE()] = Resources2.LocalizedStrings.lK(), [Resources2.LocalizedStrings.JF()] = Resources2.LocalizedStrings.lk(), [Resources2.LocalizedStrings.JG()] = Resources2.LocalizedStrings.lL(), [Resources2.LocalizedStrings.JH()] = Resources2.LocalizedStrings.ll(), [Resources2.LocalizedStrings.JI()] = Resources2.LocalizedStrings.lM(), 
            [Resources2.LocalizedStrings.JJ()] = Resources2.LocalizedStrings.lm(), [Resources2.LocalizedStrings.JK()] = Resources2.LocalizedStrings.lN(), [Resources2.LocalizedStrings.JL()] = Resources2.LocalizedStrings.ln(), [Resources2.LocalizedStrings.JM()] = Resources2.LocalizedStrings.lO(), [Resources2.LocalizedStrings.JN()] = Resources2.LocalizedStrings.lo(), 
            [Resources2.LocalizedStrings.JO()] = Resources2.LocalizedStrings.lP(), [Resources2.LocalizedStrings.JP()] = Resources2.LocalizedStrings.lp(), [Resources2.LocalizedStrings.JQ()] = Resources2.LocalizedStrings.lQ(), [Resources2.LocalizedStrings.JR()] = Resources2.LocalizedStrings.lq(), [Resources2.LocalizedStrings.JS()] = Resources2.LocalizedStrings.lR(), 
            [Resources2.LocalizedStrings.JT()] = Resources2.LocalizedStrings.lr(), [Resources2.LocalizedStrings.JU()] = Resources2.LocalizedStrings.lS(), [Resources2.LocalizedStrings.JV()] = Resources2.LocalizedStrings.ls(), [Resources2.LocalizedStrings.JW()] = Resources2.LocalizedStrings.lT(), [Resources2.LocalizedStrings.JX()] = Resources2.LocalizedStrings.lt(), 
            [Resources2.LocalizedStrings.JY()] = Resources2.LocalizedStrings.lL(), [Resources2.LocalizedStrings.Jy()] = Resources2.LocalizedStrings.lU(), [Resources2.LocalizedStrings.Jz()] = Resources2.LocalizedStrings.lu(), [Resources2.LocalizedStrings.ja()] = Resources2.LocalizedStrings.lV(), [Resources2.LocalizedStrings.jb()] = Resources2.LocalizedStrings.lv(), 
            [Resources2.LocalizedStrings.jc()] = Resources2.LocalizedStrings.lW(), [Resources2.LocalizedStrings.jd()] = Resources2.LocalizedStrings.lw(), [Resources2.LocalizedStrings.je()] = Resources2.LocalizedStrings.lX(), [Resources2.LocalizedStrings.jf()] = Resources2.LocalizedStrings.lB(), [Resources2.LocalizedStrings.jg()] = Resources2.LocalizedStrings.lx(), 
            [Resources2.LocalizedStrings.jh()] = Resources2.LocalizedStrings.lY(), [Resources2.LocalizedStrings.ji()] = Resources2.LocalizedStrings.ly(), [Resources2.LocalizedStrings.jj()] = Resources2.LocalizedStrings.lZ(), [Resources2.LocalizedStrings.jk()] = Resources2.LocalizedStrings.lz(), [Resources2.LocalizedStrings.jl()] = Resources2.LocalizedStrings.MA(),
            [Resources2.LocalizedStrings.jM()] = Resources2.LocalizedStrings.Ma(), [Resources2.LocalizedStrings.jm()] = Resources2.LocalizedStrings.MB(), [Resources2.LocalizedStrings.jn()] = Resources2.LocalizedStrings.Mb(), [Resources2.LocalizedStrings.jo()] = Resources2.LocalizedStrings.MC(), [Resources2.LocalizedStrings.jp()] = Resources2.LocalizedStrings.Mc(), 
            [Resources2.LocalizedStrings.jq()] = Resources2.LocalizedStrings.MD(), [Resources2.LocalizedStrings.jR()] = Resources2.LocalizedStrings.Ma(), [Resources2.LocalizedStrings.jS()] = Resources2.LocalizedStrings.Md(), [Resources2.LocalizedStrings.jT()] = Resources2.LocalizedStrings.ME(), [Resources2.LocalizedStrings.jU()] = Resources2.LocalizedStrings.Me(), 
            [Resources2.LocalizedStrings.jV()] = Resources2.LocalizedStrings.MF(), [Resources2.LocalizedStrings.jW()] = Resources2.LocalizedStrings.Mf(), [Resources2.LocalizedStrings.jX()] = Resources2.LocalizedStrings.MG(), [Resources2.LocalizedStrings.jY()] = Resources2.LocalizedStrings.Mg(), [Resources2.LocalizedStrings.jZ()] = Resources2.LocalizedStrings.MH(), 
            [Resources2.LocalizedStrings.KA()] = Resources2.LocalizedStrings.Mh(), [Resources2.LocalizedStrings.KB()] = Resources2.LocalizedStrings.Hy(), [Resources2.LocalizedStrings.KC()] = Resources2.LocalizedStrings.MI(), [Resources2.LocalizedStrings.KD()] = Resources2.LocalizedStrings.Mi(), [Resources2.LocalizedStrings.KE()] = Resources2.LocalizedStrings.MJ(), 
            [Resources2.LocalizedStrings.KF()] = Resources2.LocalizedStrings.Mj(), [Resources2.LocalizedStrings.KG()] = Resources2.LocalizedStrings.MK(), [Resources2.LocalizedStrings.KH()] = Resources2.LocalizedStrings.ld(), [Resources2.LocalizedStrings.Kh()] = Resources2.LocalizedStrings.Mk(), [Resources2.LocalizedStrings.Ki()] = Resources2.LocalizedStrings.ML(), 
            [Resources2.LocalizedStrings.Kj()] = Resources2.LocalizedStrings.Ml(), [Resources2.LocalizedStrings.Kk()] = Resources2.LocalizedStrings.MM(), [Resources2.LocalizedStrings.Kl()] = Resources2.LocalizedStrings.Mm(), [Resources2.LocalizedStrings.Km()] = Resources2.LocalizedStrings.MN(), [Resources2.LocalizedStrings.Kn()] = Resources2.LocalizedStrings.Mn(), 
            [Resources2.LocalizedStrings.Ko()] = Resources2.LocalizedStrings.MO(), [Resources2.LocalizedStrings.Kp()] = Resources2.LocalizedStrings.Mo(), [Resources2.LocalizedStrings.Kq()] = Resources2.LocalizedStrings.MP(), [Resources2.LocalizedStrings.Kr()] = Resources2.LocalizedStrings.Mp(), [Resources2.LocalizedStrings.Ks()] = Resources2.LocalizedStrings.MQ(), 
            [Resources2.LocalizedStrings.Kt()] = Resources2.LocalizedStrings.Mq(), [Resources2.LocalizedStrings.Ku()] = Resources2.LocalizedStrings.MR(), [Resources2.LocalizedStrings.Kv()] = Resources2.LocalizedStrings.Mr(), [Resources2.LocalizedStrings.Kw()] = Resources2.LocalizedStrings.MS(), [Resources2.LocalizedStrings.Kx()] = Resources2.LocalizedStrings.Ms(), 
            [Resources2.LocalizedStrings.Ky()] = Resources2.LocalizedStrings.MT(), [Resources2.LocalizedStrings.Kz()] = Resources2.LocalizedStrings.Mt(), [Resources2.LocalizedStrings.ka()] = Resources2.LocalizedStrings.MU(), [Resources2.LocalizedStrings.kb()] = Resources2.LocalizedStrings.Mu(), [Resources2.LocalizedStrings.kc()] = Resources2.LocalizedStrings.MV(),
            [Resources2.LocalizedStrings.kd()] = Resources2.LocalizedStrings.Mv(), [Resources2.LocalizedStrings.ke()] = Resources2.LocalizedStrings.MW(), [Resources2.LocalizedStrings.kf()] = Resources2.LocalizedStrings.Mw(), [Resources2.LocalizedStrings.kg()] = Resources2.LocalizedStrings.MX(), [Resources2.LocalizedStrings.kh()] = Resources2.LocalizedStrings.Mx(), 
            [Resources2.LocalizedStrings.ki()] = Resources2.LocalizedStrings.MY(), [Resources2.LocalizedStrings.kj()] = Resources2.LocalizedStrings.My(), [Resources2.LocalizedStrings.kk()] = Resources2.LocalizedStrings.MZ(), [Resources2.LocalizedStrings.kl()] = Resources2.LocalizedStrings.Mz(), [Resources2.LocalizedStrings.km()] = Resources2.LocalizedStrings.mA(), 
            [Resources2.LocalizedStrings.kn()] = Resources2.LocalizedStrings.ma(), [Resources2.LocalizedStrings.ko()] = Resources2.LocalizedStrings.mB(), [Resources2.LocalizedStrings.kp()] = Resources2.LocalizedStrings.mb(), [Resources2.LocalizedStrings.kq()] = Resources2.LocalizedStrings.mC(), [Resources2.LocalizedStrings.kr()] = Resources2.LocalizedStrings.mc(), 
            [Resources2.LocalizedStrings.ks()] = Resources2.LocalizedStrings.mD(), [Resources2.LocalizedStrings.kt()] = Resources2.LocalizedStrings.md(), [Resources2.LocalizedStrings.ku()] = Resources2.LocalizedStrings.mE(), [Resources2.LocalizedStrings.kv()] = Resources2.LocalizedStrings.kW(), [Resources2.LocalizedStrings.kw()] = Resources2.LocalizedStrings.me(), 
            [Resources2.LocalizedStrings.kx()] = Resources2.LocalizedStrings.mF(), [Resources2.LocalizedStrings.ky()] = Resources2.LocalizedStrings.mf(), [Resources2.LocalizedStrings.kz()] = Resources2.LocalizedStrings.mG(), [Resources2.LocalizedStrings.La()] = Resources2.LocalizedStrings.mg(), [Resources2.LocalizedStrings.Lb()] = Resources2.LocalizedStrings.mH(), 
            [Resources2.LocalizedStrings.Lc()] = Resources2.LocalizedStrings.mh(), [Resources2.LocalizedStrings.Ld()] = Resources2.LocalizedStrings.mI(), [Resources2.LocalizedStrings.Le()] = Resources2.LocalizedStrings.mi(), [Resources2.LocalizedStrings.Lf()] = Resources2.LocalizedStrings.mJ(), [Resources2.LocalizedStrings.Lg()] = Resources2.LocalizedStrings.mj(),
            [Resources2.LocalizedStrings.Lh()] = Resources2.LocalizedStrings.mK(), [Resources2.LocalizedStrings.Li()] = Resources2.LocalizedStrings.BU(), [Resources2.LocalizedStrings.LJ()] = Resources2.LocalizedStrings.mk(), [Resources2.LocalizedStrings.LK()] = Resources2.LocalizedStrings.mL(), [Resources2.LocalizedStrings.LL()] = Resources2.LocalizedStrings.ml(), 
            [Resources2.LocalizedStrings.LM()] = Resources2.LocalizedStrings.mM(), [Resources2.LocalizedStrings.LN()] = Resources2.LocalizedStrings.mm(), [Resources2.LocalizedStrings.LO()] = Resources2.LocalizedStrings.mN(), [Resources2.LocalizedStrings.LP()] = Resources2.LocalizedStrings.mn(), [Resources2.LocalizedStrings.LQ()] = Resources2.LocalizedStrings.mO(), 
            [Resources2.LocalizedStrings.LR()] = Resources2.LocalizedStrings.mo(), [Resources2.LocalizedStrings.LS()] = Resources2.LocalizedStrings.mP(), [Resources2.LocalizedStrings.LT()] = Resources2.LocalizedStrings.mp(), [Resources2.LocalizedStrings.LU()] = Resources2.LocalizedStrings.mQ(), [Resources2.LocalizedStrings.LV()] = Resources2.LocalizedStrings.mq(),
            [Resources2.LocalizedStrings.LW()] = Resources2.LocalizedStrings.mR(), [Resources2.LocalizedStrings.LX()] = Resources2.LocalizedStrings.mr(), [Resources2.LocalizedStrings.LY()] = Resources2.LocalizedStrings.mS(), [Resources2.LocalizedStrings.LZ()] = Resources2.LocalizedStrings.ms()
        };

        /// <summary>
        /// Raised synchronously on the thread that called ApplyLanguage, after CurrentLanguage
        /// already holds the new code, so a handler that calls Translate gets text in the new
        /// language. It is nullable because no handler need be attached, and the null-conditional
        /// invoke makes that case a no-op. Handlers on a static event stay referenced until they
        /// unsubscribe.
        /// </summary>
        public static event Action? LanguageChanged;

        /// <summary>
        /// Thin entry point that forwards to ApplyLanguage. When called with no argument it passes
        /// ChineseLanguageCode, which then goes through the same recognition check as any other
        /// code.
        /// </summary>
        public static void SetLanguage(string languageCode = ChineseLanguageCode) => ApplyLanguage(languageCode);

        /// <summary>
        /// Normalizes the requested code, stores it and notifies listeners. The early-return check
        /// runs after normalization, so it compares the code that would actually be stored.
        /// Requesting an unrecognized code while the fallback language is active therefore changes
        /// nothing and raises no event.
        /// </summary>
        public static void ApplyLanguage(string languageCode)
        {
            // Only two codes are accepted, compared with ordinal, case-sensitive string equality.
            // Anything else is replaced by the fallback code rather than rejected, including null,
            // an empty string or a code that differs only in letter case.
            if (languageCode != Resources2.LocalizedStrings.aX() && languageCode != Resources2.LocalizedStrings.iN()) languageCode = Resources2.LocalizedStrings.aX();
            // Skipping when the code is unchanged keeps LanguageChanged from firing on repeated
            // calls with the same code, so listeners do not rebuild their text for a call that
            // changed nothing.
            if (CurrentLanguage == languageCode) return;
            // The new code is stored before notifying, because handlers read CurrentLanguage or
            // call Translate and must see the new value.
            CurrentLanguage = languageCode;
            // Handlers run in subscription order. An exception thrown by one stops the remaining
            // handlers and propagates out of ApplyLanguage, with the new language already stored.
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Looks up key in the active language's table and, when args are given, fills the text's
        /// composite-format placeholders. The lookup order is the active table, then the Chinese
        /// table, then the key itself, so a missing entry returns the raw key instead of throwing.
        /// A null key makes Dictionary.TryGetValue throw ArgumentNullException instead.
        /// </summary>
        public static string Translate(string key, params object[] args)
        {
            // Only the English-selecting code picks the English table, and any other stored value
            // uses the Chinese one. This matches ApplyLanguage, which never stores anything but
            // the two accepted codes.
            var dict = CurrentLanguage == Resources2.LocalizedStrings.iN() ? englishTranslations : chineseTranslations;
            // The default string comparer is ordinal and case-sensitive, so keys must match
            // exactly. On a miss, translated is left null and is not used.
            if (dict.TryGetValue(key, out string? translated))
            {
                // With no args the text is returned untouched, so literal braces in it are kept as
                // they are. With args it goes through string.Format, which throws FormatException
                // when braces are unbalanced or a placeholder index is not below args.Length.
                // Example: text "{0} of {1}" with args (3, 10) yields "3 of 10", while args (3)
                // alone throws.
                return args.Length == 0 ? translated : string.Format(translated, args);
            }
            // Reached when the active table lacks the key. In English mode this yields Chinese
            // text; in Chinese mode it repeats the first lookup and misses again.
            if (chineseTranslations.TryGetValue(key, out string? zh))
            {
                // Applies the same formatting rule as above, this time to the fallback text.
                return args.Length == 0 ? zh : string.Format(zh, args);
            }
            // The key is returned unformatted even when args are supplied, so placeholders in an
            // unknown key are left unfilled.
            return key;
        }

        /// <summary>
        /// Uses the same comparison as Translate, so it is true exactly when Translate reads the
        /// English table.
        /// </summary>
        public static bool IsEnglish => CurrentLanguage == Resources2.LocalizedStrings.iN();

        /// <summary>
        /// The server type assumed when the media-server type list has no selection, the same
        /// fallback the settings form uses when it saves or tests a server.
        /// </summary>
        public static string DefaultMediaServerType => Resources2.LocalizedStrings.VT();

    }

    /// <summary>
    /// Mutable holder of a media item's name, path and category. Each property starts from the same
    /// resource value rather than null. The setters do not validate, so callers can still assign
    /// null afterwards.
    /// </summary>
    public class MediaEntry
    {
        private string name = Resources2.LocalizedStrings.av();
        public string Name { get => name; set => name = value; }
        private string path = Resources2.LocalizedStrings.av();
        public string Path { get => path; set => path = value; }
        private string category = Resources2.LocalizedStrings.av();
        public string Category { get => category; set => category = value; }
    }
}
