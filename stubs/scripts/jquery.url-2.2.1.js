/* Stand-in for jQuery-URL-Parser 2.2.1 (jquery.url), which npm does not serve: only what the project's scripts call,
   $.url([url]).param(name) (a query parameter) and $.url([url]).attr("fragment"). */
(function ($) {
    $.url = function (url) {
        var a = document.createElement("a");
        a.href = url || window.location.href;
        return {
            param: function (name) {
                var pairs = a.search.replace(/^\?/, "").split("&");
                for (var i = 0; i < pairs.length; i++) {
                    var pair = pairs[i].split("=");
                    if (decodeURIComponent(pair[0]) === name) {
                        return decodeURIComponent((pair[1] || "").replace(/\+/g, " "));
                    }
                }
                return undefined;
            },
            attr: function (name) {
                return name === "fragment" ? a.hash.replace(/^#/, "") : a[name];
            }
        };
    };
})(jQuery);
