/*
 * Script run in each new document: it sets a locked window flag and tags the root element with
 * lsr-client-shell, observing mutations until the root exists.
 */
namespace LiveSoundRack.Client
{
    internal static class ClientPageIntegration
    {
        public const string DocumentStartupScript = @"(function(){Object.defineProperty(window,'__LIVESOUNDRACK_CLIENT__',{value:true,writable:false,configurable:false});function mark(){if(!document.documentElement){return false;}document.documentElement.classList.add('lsr-client-shell');return true;}if(!mark()){var observer=new MutationObserver(function(){if(mark()){observer.disconnect();}});observer.observe(document,{childList:true,subtree:true});}})();";
    }
}
