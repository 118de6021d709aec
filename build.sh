#!/bin/bash
# ./build.sh        builds the web parts, Grasp.ServiceLibrary and the SharePoint stand-in, and assembles site/
# ./build.sh test   the same, then runs the tests (tests/) under mono
# ./build.sh start [farm file] [port]   serves site/ on 127.0.0.1 (default: the sample farm on port 8080)
set -e
cd "$(dirname "$0")"

if [ "$1" = "start" ]; then
    exec mono site/bin/SemanticSearchHost.exe site "${2:-stubs/SharePoint/sample-farm.xml}" "${3:-8080}"
fi

[ -d node_modules ] || npm install --no-audit --no-fund
dotnet build stubs/SharePoint/Host/Host.csproj -c Release -o build/bin -nologo -v q
dotnet build src/SemanticSearch.csproj -c Release -o build/bin -nologo -v q

layouts=site/_layouts/15/SemanticSearch
rm -rf site
mkdir -p site/bin site/Resources "$layouts/Scripts/dynatree" "$layouts/Css/Images"
cp build/bin/SemanticSearch.dll build/bin/Microsoft.SharePoint.dll build/bin/Newtonsoft.Json.dll build/bin/SemanticSearchHost.exe site/bin/
cp stubs/SharePoint/web.config site/
cp stubs/SharePoint/OSSSearchResults.aspx site/_layouts/
cp src/Resources/SemanticSearchJSResources.resx site/Resources/
cp -r src/Layouts/SemanticSearch/SemanticSearchAjax.aspx src/Layouts/SemanticSearch/Scripts src/Layouts/SemanticSearch/Css "$layouts/"
for name in MatchingTerms RelatedTerms TermSuggester; do
    mkdir -p "site/_CONTROLTEMPLATES/15/SemanticSearch/$name"
    cp "src/$name/${name}UserControl.ascx" "site/_CONTROLTEMPLATES/15/SemanticSearch/$name/"
done
cp node_modules/jquery/dist/jquery.min.js "$layouts/Scripts/jquery-2.1.1.min.js"
cp node_modules/jquery-json/dist/jquery.json.min.js "$layouts/Scripts/jquery.json-2.4.min.js"
cp node_modules/qtip2/dist/jquery.qtip.min.js "$layouts/Scripts/"
cp node_modules/qtip2/dist/jquery.qtip.min.css "$layouts/Css/"
cp node_modules/jquery.cookie/jquery.cookie.js "$layouts/Scripts/dynatree/"
cp node_modules/jquery-ui-dist/jquery-ui.js "$layouts/Scripts/dynatree/jquery-ui.custom.js"
cp node_modules/jquery-ui-dist/jquery-ui.min.css "$layouts/Scripts/dynatree/jquery-ui-autocomplete.css"
cp node_modules/jquery-ui-dist/jquery-ui.min.css "$layouts/Css/jquery-ui-autocomplete.css"
cp stubs/scripts/jquery.url-2.2.1.js "$layouts/Scripts/"
cp stubs/scripts/jquery.dynatree.js "$layouts/Scripts/dynatree/"

if [ "$1" = "test" ]; then
    dotnet build tests/SemanticSearch.Tests.csproj -c Release -o build/tests -nologo -v q
    packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
    mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" build/tests/SemanticSearch.Tests.dll -parallel none -noshadow
fi
